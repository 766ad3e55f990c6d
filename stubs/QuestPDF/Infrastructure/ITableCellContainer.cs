// Stand-in for the QuestPDF layout engine (not served by any registry): a table cell.
namespace QuestPDF.Infrastructure;

public interface ITableCellContainer : IContainer
{
}
