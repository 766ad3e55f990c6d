using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Gives a clinic user access to a clinic stock.
    /// </summary>
    public class ClinicUserClinicStock
    {
        public int ClinicUserClinicStockId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicStockId { get; set; }
        public ClinicStock ClinicStock { get; set; } = null!;
        public bool IsDeleted { get; set; }
    }
}
