/*
 * Holds one discount reason for operation records: a nullable id and code and a non-null name.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordDiscountReasonViewModel : ICodeInterface
    {
        public int? OperationRecordDiscountReasonId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
    }
}
