namespace HealthyPlusModel.BookingSection
{
    public class Booking : BasicClinicUserTable
    {
        public int BookingId { get; set; }
        public DateTime Date { get; set; }
    }
}
