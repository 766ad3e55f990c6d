using HealthyPlusCore.Enums;

namespace ClinicModel.BookingSection
{
    /// <summary>
    /// One line of a booking's timeline.
    /// </summary>
    public class BookingLogViewModel
    {
        public DateTime Date { get; set; }
        public string? Description { get; set; }
        public UserTypeEnum Type { get; set; }
        public string? CreatedByName { get; set; }
    }
}
