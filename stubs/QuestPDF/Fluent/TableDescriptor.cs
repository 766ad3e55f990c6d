// Stand-in for the QuestPDF layout engine (not served by any registry): a table: the stand-in lays the header cells, then the cells, out one under the other, in order.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class TableDescriptor
{
    private readonly Container parent;

    internal TableDescriptor(Container parent) => this.parent = parent;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor());

    public void Header(Action<TableDescriptor> handler) => handler(this);

    public ITableCellContainer Cell() => parent.With();
}
