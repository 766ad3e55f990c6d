// Stand-in for the QuestPDF layout engine (not served by any registry): a place in a page that takes one element; the fluent members are extensions in QuestPDF.Fluent.
namespace QuestPDF.Infrastructure;

public interface IContainer
{
}
