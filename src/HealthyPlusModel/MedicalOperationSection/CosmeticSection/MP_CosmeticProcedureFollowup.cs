/*
 * Holds the cosmetic-procedure details of one medical operation: the doctor, procedure kind, body
 * area, units used and notes.
 */
namespace HealthyPlusModel.MedicalOperationSection.CosmeticSection
{
    public class MP_CosmeticProcedureFollowup : MedicalFollowupTable
    {
        public int MP_CosmeticProcedureFollowupId { get; set; }
        public int? DoctorId { get; set; }
        public string? ProcedureType { get; set; }
        public string? BodyArea { get; set; }
        /// <summary>
        /// Units is a double, so fractional amounts are allowed.
        /// </summary>
        public double? Units { get; set; }
        public string? Notes { get; set; }
    }
}
