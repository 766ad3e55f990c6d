/*
 * Stores a laser device's counter readings for one log date: opening and closing each with its
 * entry time and notes, the pulse counts, the variance type and status, and who resolved a
 * mismatch, when and why; reading photos are kept in Attachments.
 */
using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.DeviceSection
{
    /// <summary>
    /// One day of a laser device's pulse counter: the opening and closing readings, the pulses
    /// booked on treatment records that day, and how the difference was settled.
    /// </summary>
    public class DeviceDailyLog : BasicClinicUserTable
    {
        public int DeviceDailyLogId { get; set; }
        public int DeviceId { get; set; }
        public Device Device { get; set; } = null!;
        public DateTime LogDate { get; set; }
        public long? OpeningReading { get; set; }
        public DateTime? OpeningEnteredAt { get; set; }
        public bool OpeningIsLate { get; set; }
        public bool OpeningIsInferred { get; set; }
        public string? OpeningNotes { get; set; }
        public long? ClosingReading { get; set; }
        public DateTime? ClosingEnteredAt { get; set; }
        public string? ClosingNotes { get; set; }
        /// <summary>
        /// The pulse counts are int while the readings are long, and all three stay null until set.
        /// </summary>
        public int? ActualPulses { get; set; }
        public int? RegisteredPulses { get; set; }
        public int? Variance { get; set; }
        public DeviceDailyLogVarianceTypeEnum VarianceTypeId { get; set; }
        public DeviceDailyLogStatusEnum StatusId { get; set; }
        /// <summary>
        /// Null until a resolution reason is chosen, unlike the non-null variance type and status.
        /// </summary>
        public DeviceDailyLogResolutionReasonEnum? ResolutionReasonId { get; set; }
        public string? ResolutionNotes { get; set; }
        public string? ResolvedById { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public bool AcceptedWithoutPhoto { get; set; }
        public List<DeviceDailyLogAttachment> Attachments { get; set; } = new();
    }
}
