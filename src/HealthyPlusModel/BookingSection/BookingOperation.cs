using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;

namespace HealthyPlusModel.BookingSection
{
    /// <summary>
    /// An operation booked in a booking, linked to the treatment record made for it once there is one.
    /// </summary>
    public class BookingOperation
    {
        public int BookingOperationId { get; set; }
        public int BookingId { get; set; }
        public Booking Booking { get; set; } = null!;
        public int OperationId { get; set; }
        public Operation Operation { get; set; } = null!;
        public int? OperationRecordId { get; set; }
        public OperationRecord? OperationRecord { get; set; }
        public SetOperationRecordByEnum? SetOperationRecordBy { get; set; }
    }
}
