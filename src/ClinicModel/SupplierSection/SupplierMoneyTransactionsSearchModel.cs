namespace ClinicModel.SupplierSection
{
    /// <summary>
    /// Filters of the supplier payment search and totals; an empty branch list means all of the
    /// user's.
    /// </summary>
    public class SupplierMoneyTransactionsSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public int? SupplierId { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public string? Notes { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
