/*
 * Holds a reception note on a patient. It has the same fields as PatientNote but is kept as a
 * separate row type: text, an optional colour, a pinned flag, and the creating and modifying
 * users.
 */
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.PatientSection
{
    public class ReceptionNote : BasicClinicUserTable
    {
        public int ReceptionNoteId { get; set; }
        public int PatientId { get; set; }
        public string Note { get; set; } = "";
        public string? Color { get; set; }
        public bool IsPinned { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
