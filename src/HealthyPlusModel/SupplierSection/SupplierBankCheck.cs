namespace HealthyPlusModel.SupplierSection
{
    /// <summary>
    /// A cheque given to a supplier; until collected it counts against the supplier's balance.
    /// </summary>
    public class SupplierBankCheck : BasicClinicUserTable
    {
        public int SupplierBankCheckId { get; set; }
        public int SupplierId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public decimal Value { get; set; }
        public bool IsCollected { get; set; }
    }
}
