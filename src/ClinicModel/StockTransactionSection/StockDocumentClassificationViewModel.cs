/*
 * Named classification for stock documents, implementing ICodeInterface; Name starts as an empty
 * string.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection
{
    public class StockDocumentClassificationViewModel : ICodeInterface
    {
        public int? StockDocumentClassificationId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
