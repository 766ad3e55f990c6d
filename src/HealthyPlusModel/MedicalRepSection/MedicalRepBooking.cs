/*
 * Holds only its own key and no other data.
 */
namespace HealthyPlusModel.MedicalRepSection
{
    public class MedicalRepBooking
    {
        public int MedicalRepBookingId { get; set; }
    }
}
