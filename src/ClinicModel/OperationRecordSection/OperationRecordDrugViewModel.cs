/*
 * Holds one drug used on an operation record: the drug, its unit, the clinic stock it comes from
 * and the amount, plus an optional expiry date and notes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordDrugViewModel : ICodeInterface
    {
        public int? OperationRecordDrugId { get; set; }
        public int? OperationDrugId { get; set; }
        public int? Code { get; set; }
        public int DrugId { get; set; }
        public int DrugUnitId { get; set; }
        public int ClinicStockId { get; set; }
        public float Count { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Drug is typed as object, so it can carry any shape of drug details.
        /// </summary>
        public object? Drug { get; set; }
    }
}
