/*
 * Holds one consumable listed on an operation record: its title and price, the record it belongs
 * to and, optionally, the drug row it comes from.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordConsumableViewModel : ICodeInterface
    {
        public int? OperationRecordConsumableId { get; set; }
        public int? Code { get; set; }
        public int OperationRecordId { get; set; }
        public string? Title { get; set; }
        public float Price { get; set; }
        public int? OperationRecordDrugId { get; set; }
    }
}
