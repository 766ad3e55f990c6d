/*
 * Rules for rep visits: how long a visit lasts and the fewest days between two visits to the same
 * doctor.
 */
namespace HealthyPlusModel.MedicalRepSection
{
    public class MedicalRepVisitSettings : BasicClinicUserTable
    {
        public int MedicalRepVisitSettingsId { get; set; }
        public int VisitDurationMinutes { get; set; }
        public int MinDaysBetweenSameDoctorVisit { get; set; }
    }
}
