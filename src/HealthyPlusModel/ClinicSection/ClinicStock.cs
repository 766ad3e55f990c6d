namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A store (stock) of one clinic branch.
    /// </summary>
    public class ClinicStock
    {
        public int ClinicStockId { get; set; }
        public int ClinicId { get; set; }
        public int Code { get; set; }
        public string Name { get; set; } = "";
        public int ClinicBranchId { get; set; }
        public Clinic Clinic { get; set; } = null!;
    }
}
