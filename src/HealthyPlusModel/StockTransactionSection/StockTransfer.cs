using HealthyPlusCore.Enums;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.StockTransactionSection
{
    /// <summary>
    /// Goods moved out of FromClinicStock: into ToClinicStock of the same clinic (Transfer), or to
    /// ToClinic, whose store is set when that clinic accepts it (ExternalRequest).
    /// </summary>
    public class StockTransfer : BasicClinicUserTable
    {
        public int StockTransferId { get; set; }
        public DateTime TransferDate { get; set; }
        public int FromClinicStockId { get; set; }
        public ClinicStock FromClinicStock { get; set; } = null!;
        public int? ToClinicStockId { get; set; }
        public ClinicStock? ToClinicStock { get; set; }
        public int? ToClinicId { get; set; }
        public Clinic? ToClinic { get; set; }
        public Clinic? Clinic { get; set; }
        public TransferTypeEnum Type { get; set; }
        public TransferStatusEnum Status { get; set; }
        public string? Notes { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
        public List<StockTransferItem> StockTransferItem { get; set; } = new();
    }
}
