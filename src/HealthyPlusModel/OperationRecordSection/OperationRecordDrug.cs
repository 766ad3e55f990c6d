/*
 * Records one drug line of a treatment record: which drug, in which unit and amount, from which
 * clinic store, with an optional expiry date and notes.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A drug used on a treatment record, taken from one of the clinic's stores.
    /// </summary>
    public class OperationRecordDrug : BasicClinicUserTable
    {
        public int OperationRecordDrugId { get; set; }
        public int OperationRecordId { get; set; }
        /// <summary>
        /// Required navigations are set to null! so the compiler accepts them before they are
        /// loaded.
        /// </summary>
        public OperationRecord OperationRecord { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public DrugUnit DrugUnit { get; set; } = null!;
        public int ClinicStockId { get; set; }
        public ClinicStock ClinicStock { get; set; } = null!;
        /// <summary>
        /// A float, so fractions of a unit are allowed.
        /// </summary>
        public float Count { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Optional id of an OperationDrug, the kind of row an Operation lists as the drugs it
        /// consumes.
        /// </summary>
        public int? OperationDrugId { get; set; }
    }
}
