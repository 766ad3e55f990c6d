/*
 * Holds the details of one cosmetic procedure: doctor, procedure type, body area, units and notes,
 * all optional; MP_CosmeticProcedurePageModel adds its medical operation.
 */
namespace HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection
{
    public class CosmeticProcedureFollowupViewModel
    {
        public int? DoctorId { get; set; }
        public string? ProcedureType { get; set; }
        public string? BodyArea { get; set; }
        public double? Units { get; set; }
        public string? Notes { get; set; }
    }
}
