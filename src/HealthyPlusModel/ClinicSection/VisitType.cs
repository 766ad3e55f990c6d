/*
 * A visit type whose nullable flags tell whether it includes lab or imaging.
 */
namespace HealthyPlusModel.ClinicSection
{
    public class VisitType
    {
        public int VisitTypeId { get; set; }
        public bool? HasLab { get; set; }
        public bool? HasImaging { get; set; }
    }
}
