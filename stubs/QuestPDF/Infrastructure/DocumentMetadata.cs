// Stand-in for the QuestPDF layout engine (not served by any registry): the document's metadata; the PDF takes its title.
namespace QuestPDF.Infrastructure;

public class DocumentMetadata
{
    public string? Title { get; set; }

    public static DocumentMetadata Default => new();
}
