using HealthyPlusModel.OperationRecordSection;

namespace HealthyPlusModel.DeviceSection
{
    /// <summary>
    /// Pulses of a laser device booked on a treatment record.
    /// </summary>
    public class DeviceLaser : BasicClinicUserTable
    {
        public int DeviceLaserId { get; set; }
        public int DeviceId { get; set; }
        public int PlusesOut { get; set; }
        public string? Notes { get; set; }
        public int? OperationRecordId { get; set; }
        public OperationRecord? OperationRecord { get; set; }
    }
}
