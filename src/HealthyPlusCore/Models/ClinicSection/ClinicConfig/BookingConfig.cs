namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The Booking settings block of a clinic.
    /// </summary>
    public class BookingConfig
    {
        /// <summary>Whether sub-packages (bundles with a parent) may be made and booked.</summary>
        public bool EnableBookCustomPackage { get; set; }
        /// <summary>Whether a booking saved without a patient is matched to one by phone or name.</summary>
        public bool EnableAutoCorrectPatientId { get; set; }
        /// <summary>
        /// The confirmation message; {PatientName}, {DoctorName}, {Date}, {Time} and {Link} are
        /// filled in. None gives a plain default.
        /// </summary>
        public string? ConfirmMessageTemplate { get; set; }
        /// <summary>The address the confirmation link id is appended to.</summary>
        public string? ConfirmLinkBaseUrl { get; set; }
        /// <summary>The hour (UTC) from which the next day's confirmations go out by themselves; none: manual only.</summary>
        public int? ConfirmMessageSendHour { get; set; }
        /// <summary>The managers' numbers the done-without-operation report is sent to.</summary>
        public List<string> ManagementReportMobiles { get; set; } = new();
        /// <summary>The hour (UTC) from which the day's done-without-operation report goes out by itself; none: on demand only.</summary>
        public int? ManagementReportSendHour { get; set; }
    }
}
