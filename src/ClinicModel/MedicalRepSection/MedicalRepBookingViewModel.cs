/*
 * Medical rep booking reduced to its id and an optional code.
 */
namespace ClinicModel.MedicalRepSection
{
    public class MedicalRepBookingViewModel
    {
        public int MedicalRepBookingId { get; set; }
        public int? Code { get; set; }
    }
}
