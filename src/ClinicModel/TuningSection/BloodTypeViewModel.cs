/*
 * Blood type lookup row: an integer BloodTypeId with optional NameAr and NameEn strings.
 */
namespace ClinicModel.TuningSection
{
    public class BloodTypeViewModel
    {
        public int BloodTypeId { get; set; }
        public string? NameAr { get; set; }
        public string? NameEn { get; set; }
    }
}
