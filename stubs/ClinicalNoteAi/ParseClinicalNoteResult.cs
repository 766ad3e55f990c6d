// Stand-in for the language-model clinical note parser (no model or endpoint can be had here): the result.
namespace HealthyPlusCore.Models.MedicalOperationSection;

/// <summary>
/// The fields found in the note, named as on the laser and cosmetic procedure sheets; null where
/// the note does not say.
/// </summary>
public class ParseClinicalNoteResult
{
    public string? TreatmentArea { get; set; }
    public double? Fluence { get; set; }
    public int? SpotSize { get; set; }
    public int? PulseCount { get; set; }
    public string? ProcedureType { get; set; }
    public string? BodyArea { get; set; }
    public double? Units { get; set; }
}
