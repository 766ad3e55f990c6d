/*
 * Asks for one patient's summary, of the kind that PatientSummaryTypeEnum names.
 */
using HealthyPlusCore.Enums;

namespace HealthyPlusCore.Models.PatientSection
{
    public class PatientSummarySearchModel
    {
        public int PatientId { get; set; }
        public PatientSummaryTypeEnum Type { get; set; }
    }
}
