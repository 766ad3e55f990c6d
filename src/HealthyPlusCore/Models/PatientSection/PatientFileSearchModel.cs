/*
 * Pages patient files, optionally those of one patient, 20 at a time by default.
 */
namespace HealthyPlusCore.Models.PatientSection
{
    public class PatientFileSearchModel
    {
        public int? PatientId { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
