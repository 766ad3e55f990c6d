/*
 * Search input for medical rep bookings; the class declares no filters.
 */
namespace ClinicModel.MedicalRepSection
{
    public class MedicalRepBookingSearchModel
    {
    }
}
