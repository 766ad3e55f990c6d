/*
 * Carries a clinic's id, name and active flag, with its group given by name rather than by id.
 */
namespace HealthyPlusCore.Models.ClinicSection
{
    public class ClinicViewModel
    {
        public int ClinicId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; }
        /// <summary>The name of the clinic's group.</summary>
        public string? ClinicGroup { get; set; }
    }
}
