namespace HealthyPlusCore.Models.PatientSection.PatientBundleSection
{
    /// <summary>
    /// One line of the patient bundles Excel report: a bundle item of a sold bundle, with the bundle's totals.
    /// </summary>
    public class PatientBundleExportRow
    {
        public int Code { get; set; }
        public string? PatientName { get; set; }
        public string? BundleName { get; set; }
        public string? Status { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? ClinicBranch { get; set; }
        public double TotalPrice { get; set; }
        public double TotalPaid { get; set; }
        public double OverdueReceivables { get; set; }
        public string? OperationName { get; set; }
        public int Count { get; set; }
        public double Price { get; set; }
        public double TotalConsuming { get; set; }
        public double TotalTransfer { get; set; }
        public double RemainingCount { get; set; }
        public double RemainingMoney { get; set; }
    }
}
