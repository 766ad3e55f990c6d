// Stand-in for the QuestPDF layout engine (not served by any registry): what IDocument.Compose adds its pages to.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}
