/*
 * One supplier money movement implementing ICodeInterface: supplier, branch and transaction date,
 * separate float In and Out amounts, notes, and optional ClinicLockerId and
 * ClinicMoneyTransactionId links.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.SupplierSection
{
    public class SupplierMoneyTransactionViewModel : ICodeInterface
    {
        public int? SupplierMoneyTransactionId { get; set; }
        public int? Code { get; set; }
        public int SupplierId { get; set; }
        public DateTime TransactionDate { get; set; }
        public float In { get; set; }
        public float Out { get; set; }
        public string? Notes { get; set; }
        public int ClinicBranchId { get; set; }
        public int? ClinicLockerId { get; set; }
        public int? ClinicMoneyTransactionId { get; set; }
    }
}
