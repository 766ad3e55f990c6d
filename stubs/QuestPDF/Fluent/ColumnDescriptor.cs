// Stand-in for the QuestPDF layout engine (not served by any registry): a column: its items are laid out one under the other.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class ColumnDescriptor
{
    private readonly Container parent;

    internal ColumnDescriptor(Container parent) => this.parent = parent;

    public void Spacing(float value)
    {
    }

    public IContainer Item() => parent.With();
}
