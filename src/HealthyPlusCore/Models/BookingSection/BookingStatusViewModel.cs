namespace HealthyPlusCore.Models.BookingSection
{
    public class BookingStatusViewModel
    {
        public int BookingStatusId { get; set; }
        /// <summary>
        /// Defaults to an empty string, so it is never null.
        /// </summary>
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
        public string? Color { get; set; }
        public string? Icon { get; set; }
    }
}
