/*
 * Returns the figures of a full procedure refund: the normal price, the bundle deduction, cash and
 * card paid, the new due, the balance refund, the patient's debt and whether the procedure is
 * cancelled.
 */
namespace ClinicModel.OperationRecordSection
{
    public class RefundFullProcedureResponseModel
    {
        public float NormalProcedurePrice { get; set; }
        public float DeductedFromBundle { get; set; }
        public float CashVisaPaid { get; set; }
        public float NewDueAfterBundle { get; set; }
        public float RefundToBalance { get; set; }
        public float OwedByPatient { get; set; }
        public bool CancelProcedure { get; set; }
    }
}
