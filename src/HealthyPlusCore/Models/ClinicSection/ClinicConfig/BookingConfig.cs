namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The Booking settings block of a clinic.
    /// </summary>
    public class BookingConfig
    {
        /// <summary>Whether sub-packages (bundles with a parent) may be made and booked.</summary>
        public bool EnableBookCustomPackage { get; set; }
    }
}
