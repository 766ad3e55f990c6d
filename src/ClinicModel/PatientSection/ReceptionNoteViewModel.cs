using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection
{
    public class ReceptionNoteViewModel : ICodeInterface
    {
        public int? ReceptionNoteId { get; set; }
        public int? Code { get; set; }
        public int PatientId { get; set; }
        public string? Note { get; set; }
        public string? Color { get; set; }
        public bool IsPinned { get; set; }
        public DateTime? CreatedDate { get; set; }
        /// <summary>The name of the user who wrote the note.</summary>
        public string? CreatedName { get; set; }
        /// <summary>The name of the user who last changed the note.</summary>
        public string? ModifiedName { get; set; }
    }
}
