// Stand-in for the QuestPDF layout engine (not served by any registry): a row: the stand-in lays its items out one under the other, in order.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class RowDescriptor
{
    private readonly Container parent;

    internal RowDescriptor(Container parent) => this.parent = parent;

    public void Spacing(float value)
    {
    }

    public IContainer ConstantItem(float size) => parent.With();

    public IContainer RelativeItem(float size = 1) => parent.With();
}
