/*
 * Holds one movement in a company's account, with In and Out amounts, a date, a branch and an
 * optional drawer. It can link to the cash book row, patient, sales bill, returned bill or
 * operation record it belongs to.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.Lookup
{
    /// <summary>
    /// A company payment (Out) entered by hand, paid into ClinicLockerId.
    /// </summary>
    public class CompanyMoneyTransactionViewModel : ICodeInterface
    {
        public int? CompanyMoneyTransactionId { get; set; }
        public int? Code { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// In and Out are separate floats, so one row can carry either or both; each is zero unless
        /// set.
        /// </summary>
        public float In { get; set; }
        public float Out { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public int ClinicBranchId { get; set; }
        public int? ClinicLockerId { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
        public int? PatientId { get; set; }
        public int? SalesBillId { get; set; }
        public int? ReturnedSalesBillId { get; set; }
        public int? OperationRecordId { get; set; }
    }
}
