/*
 * Nurse with optional id and code, a name defaulting to empty, contact details and gender; it is
 * mapped both ways.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalStaffSection
{
    public class NurseViewModel : ICodeInterface
    {
        public int? NurseId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Telephone { get; set; }
        public string? Email { get; set; }
        public int? GenderId { get; set; }
    }
}
