// Stand-in for the QuestPDF layout engine (not served by any registry): a document that composes its pages.
namespace QuestPDF.Infrastructure;

public interface IDocument
{
    DocumentMetadata GetMetadata();
    void Compose(IDocumentContainer container);
}
