// Stand-in for the language-model clinical note parser (no model or endpoint can be had here): its contract.
using HealthyPlusCore.Models.MedicalOperationSection;

namespace HealthyPlusCore.Interface;

/// <summary>
/// Turns a free-text clinical note into the structured laser and cosmetic procedure fields.
/// </summary>
public interface IClinicalNoteAiParser
{
    Task<ParseClinicalNoteResult> ParseAsync(ParseClinicalNoteRequest model);
}
