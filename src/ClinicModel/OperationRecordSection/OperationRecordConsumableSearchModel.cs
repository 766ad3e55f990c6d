/*
 * Gathers the filters of a consumables search over operation records: branch, stock, operation and
 * category lists, a date range, a doctor and a patient. Skip and Take page the result.
 */
namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// RecordSource: 1 treatment records only, 2 sales bills only, none both.
    /// </summary>
    public class OperationRecordConsumableSearchModel
    {
        public int? RecordSource { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public List<int>? ClinicStockList { get; set; }
        public List<int>? OperationList { get; set; }
        public List<int>? OperationCategoryList { get; set; }
        public DateTime? OperationDateFrom { get; set; }
        public DateTime? OperationDateTo { get; set; }
        public int? doctorId { get; set; }
        public int? PatientId { get; set; }
        public int Skip { get; set; }
        /// <summary>
        /// Take has no default here, so it stays zero unless the caller sets it.
        /// </summary>
        public int Take { get; set; }
    }
}
