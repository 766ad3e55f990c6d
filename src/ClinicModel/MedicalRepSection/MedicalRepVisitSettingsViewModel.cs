/*
 * Visit length in minutes and the minimum number of days between two visits to the same doctor.
 */
namespace ClinicModel.MedicalRepSection
{
    public class MedicalRepVisitSettingsViewModel
    {
        public int VisitDurationMinutes { get; set; }
        public int MinDaysBetweenSameDoctorVisit { get; set; }
    }
}
