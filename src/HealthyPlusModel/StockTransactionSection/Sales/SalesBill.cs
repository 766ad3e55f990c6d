using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.StockTransactionSection.Sales
{
    public class SalesBill : BasicClinicUserTable
    {
        public int SalesBillId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public string? Notes { get; set; }
        public List<SalesBillConsumable> SalesBillConsumable { get; set; } = new();
    }
}
