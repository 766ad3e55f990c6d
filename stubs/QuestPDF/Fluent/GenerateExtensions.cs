// Stand-in for the QuestPDF layout engine (not served by any registry): writes a document to a PDF file.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class GenerateExtensions
{
    public static void GeneratePdf(this IDocument document, string filePath) => PdfRenderer.Render(document, filePath);
}
