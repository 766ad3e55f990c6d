/*
 * Links a clinic appointment id to an optional visit type id.
 */
namespace HealthyPlusModel.ClinicSection
{
    public class ClinicAppointment
    {
        public int ClinicAppointmentId { get; set; }
        public int? VisitTypeId { get; set; }
    }
}
