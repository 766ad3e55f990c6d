/*
 * One medicine line of a prescription, adding only its key and its prescription's id.
 */
namespace HealthyPlusModel.OperationRecordSection.Prescription
{
    public class OperationRecordPrescriptionItem : PrescriptionLine
    {
        public int OperationRecordPrescriptionItemId { get; set; }
        public int OperationRecordPrescriptionId { get; set; }
    }
}
