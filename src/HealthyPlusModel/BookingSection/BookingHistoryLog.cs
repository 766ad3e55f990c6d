namespace HealthyPlusModel.BookingSection
{
    /// <summary>
    /// One event of a booking's timeline, summed up in Arabic and English.
    /// </summary>
    public class BookingHistoryLog : BasicClinicUserTable
    {
        public int BookingHistoryLogId { get; set; }
        public int BookingId { get; set; }
        public string EventType { get; set; } = "";
        public string? SummaryAr { get; set; }
        public string? SummaryEn { get; set; }
    }
}
