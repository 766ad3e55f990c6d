namespace HealthyPlusModel.BookingSection
{
    /// <summary>
    /// A status a booking was put in, by whom and when.
    /// </summary>
    public class BookingStatusLog : BasicClinicUserTable
    {
        public int BookingStatusLogId { get; set; }
        public int BookingId { get; set; }
        public Booking Booking { get; set; } = null!;
        public int BookingStatusId { get; set; }
        public BookingStatus BookingStatus { get; set; } = null!;
    }
}
