namespace HealthyPlusCore.Models.PatientSection
{
    /// <summary>
    /// Filters of the patient search; unset filters match every patient of the clinic.
    /// </summary>
    public class PatientSearchModel
    {
        public string? Name { get; set; }
        public int? Code { get; set; }
        public string? Mobile { get; set; }
        public string? IdentityCardNumber { get; set; }
        public int? CompanyId { get; set; }
        public int? PatientClassificationId { get; set; }
        public int? GenderId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
