/*
 * A sales return document implementing ICodeInterface, linked to one sales bill, with a release
 * date, notes, float Total, lines that start as an empty list, and a nullable
 * ReturnedSalesBillItem_Delete list.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection.Sales
{
    public class ReturnedSalesBillViewModel : ICodeInterface
    {
        public int? ReturnedSalesBillId { get; set; }
        public int? Code { get; set; }
        public int SalesBillId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string? Notes { get; set; }
        public float Total { get; set; }
        public List<ReturnedSalesBillItemViewModel> ReturnedSalesBillItem { get; set; } = new();
        public List<int>? ReturnedSalesBillItem_Delete { get; set; }
    }
}
