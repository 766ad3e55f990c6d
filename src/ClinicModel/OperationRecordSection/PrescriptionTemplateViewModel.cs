/*
 * Holds a reusable prescription template: a name, notes, an active flag and medicine lines in the
 * same item shape that an operation record prescription uses.
 */
namespace ClinicModel.OperationRecordSection
{
    public class PrescriptionTemplateViewModel
    {
        public int? PrescriptionTemplateId { get; set; }
        public int? Code { get; set; }
        public string? Name { get; set; }
        public string? Notes { get; set; }
        public bool IsActive { get; set; }
        public List<OperationRecordPrescriptionItemViewModel>? Items { get; set; }
    }
}
