/*
 * One medicine line of a template, with its key, its template's id and a sort position.
 */
namespace HealthyPlusModel.OperationRecordSection.Prescription
{
    public class PrescriptionTemplateItem : PrescriptionLine
    {
        public int PrescriptionTemplateItemId { get; set; }
        public int PrescriptionTemplateId { get; set; }
        public int SortOrder { get; set; }
    }
}
