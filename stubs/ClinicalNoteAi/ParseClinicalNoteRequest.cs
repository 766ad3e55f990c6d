// Stand-in for the language-model clinical note parser (no model or endpoint can be had here): the request.
namespace HealthyPlusCore.Models.MedicalOperationSection;

public class ParseClinicalNoteRequest
{
    public string? Note { get; set; }
}
