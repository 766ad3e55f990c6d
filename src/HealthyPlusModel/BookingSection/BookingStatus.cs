namespace HealthyPlusModel.BookingSection
{
    /// <summary>
    /// One of the fixed booking statuses (BookingStatusEnum).
    /// </summary>
    public class BookingStatus
    {
        public int BookingStatusId { get; set; }
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
        public string? Color { get; set; }
        public string? Icon { get; set; }
    }
}
