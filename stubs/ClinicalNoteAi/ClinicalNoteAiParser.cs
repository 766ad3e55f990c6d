// Stand-in for the language-model (OpenAI-compatible) clinical note parser, which can't be had here.
// It calls no model: it reads each field from the note's own text with plain patterns (numbers with
// their units, body areas and procedure names that the note names), and leaves a field empty when
// the note does not say it.
using System.Globalization;
using System.Text.RegularExpressions;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models.MedicalOperationSection;

namespace ClinicalNoteAi;

public class ClinicalNoteAiParser : IClinicalNoteAiParser
{
    private static readonly string[] BodyAreas =
    [
        "full face", "upper lip", "crow's feet", "forehead", "glabella", "chin", "cheeks", "lips", "face",
        "neck", "underarms", "axilla", "arms", "hands", "back", "chest", "abdomen", "bikini", "legs",
    ];

    private static readonly string[] Procedures =
    [
        "botox", "botulinum", "filler", "hyaluronic acid", "prp", "mesotherapy", "microneedling", "chemical peel", "peel", "thread lift",
    ];

    public Task<ParseClinicalNoteResult> ParseAsync(ParseClinicalNoteRequest model)
    {
        string note = model.Note ?? "";
        string? areas = FindTerms(note, BodyAreas);
        return Task.FromResult(new ParseClinicalNoteResult
        {
            TreatmentArea = areas,
            BodyArea = areas,
            Fluence = Number(note, @"(\d+(?:[.,]\d+)?)\s*j(?:/cm(?:2|²))?(?![a-z])") ?? Number(note, @"fluence\D{0,5}(\d+(?:[.,]\d+)?)"),
            SpotSize = (int?)(Number(note, @"(\d+)\s*mm(?![a-z])") ?? Number(note, @"spot(?: size)?\D{0,5}(\d+)")),
            PulseCount = (int?)Number(note, @"(\d+)\s*(?:pulses|pulse|shots|shot)(?![a-z])"),
            Units = Number(note, @"(\d+(?:[.,]\d+)?)\s*(?:units|unit|iu|u|ml|cc)(?![a-z])"),
            ProcedureType = FindTerms(note, Procedures),
        });
    }

    /// <summary>The first number the pattern captures, or null.</summary>
    private static double? Number(string note, string pattern)
    {
        var match = Regex.Match(note, pattern, RegexOptions.IgnoreCase);
        return match.Success ? double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// The terms the note names, as written in the note and in the order they appear; a term
    /// inside a longer one already found (face in full face) is not counted again.
    /// </summary>
    private static string? FindTerms(string note, string[] terms)
    {
        var found = new List<(int Index, string Text)>();
        string rest = note;
        foreach (string term in terms)
        {
            foreach (Match match in Regex.Matches(rest, $@"\b{Regex.Escape(term)}\b", RegexOptions.IgnoreCase))
            {
                found.Add((match.Index, note.Substring(match.Index, match.Length)));
                rest = rest.Remove(match.Index, match.Length).Insert(match.Index, new string(' ', match.Length));
            }
        }

        return found.Count == 0 ? null : string.Join(", ", found.OrderBy(f => f.Index).Select(f => f.Text));
    }
}
