namespace HealthyPlusCore.Models.BookingSection
{
    public class BookingSearchModel
    {
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int? DoctorId { get; set; }
        public int? ClinicBranchId { get; set; }
        public int? ClinicRoomId { get; set; }
        public int? BookingStatusId { get; set; }
        public string? PatientName { get; set; }
        /// <summary>Every branch of the clinic, not only the user's own.</summary>
        public bool AllBranches { get; set; }
        public List<int>? ClinicBranchIds { get; set; }
        public int Skip { get; set; }
        /// <summary>
        /// With Skip 0 and this default, a search returns the first twenty results.
        /// </summary>
        public int Take { get; set; } = 20;
    }
}
