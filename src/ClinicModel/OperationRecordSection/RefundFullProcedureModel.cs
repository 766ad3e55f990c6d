namespace ClinicModel.OperationRecordSection
{
    public class RefundFullProcedureModel
    {
        public int OperationRecordId { get; set; }
        /// <summary>Also cancel the procedure itself, not only return what was overpaid.</summary>
        public bool CancelProcedure { get; set; }
        public int ClinicBranchId { get; set; }
        public int ClinicLockerId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
