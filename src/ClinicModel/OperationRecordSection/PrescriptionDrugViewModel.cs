/*
 * Holds one clinic prescription drug: a non-null Arabic name, an optional English name, form,
 * strength and notes, and an active flag.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.OperationRecordSection
{
    public class PrescriptionDrugViewModel : ICodeInterface
    {
        public int? PrescriptionDrugId { get; set; }
        public int? Code { get; set; }
        public string NameAr { get; set; } = "";
        public string? NameEn { get; set; }
        public string? Form { get; set; }
        public string? Strength { get; set; }
        public bool IsActive { get; set; }
        public string? Notes { get; set; }
    }
}
