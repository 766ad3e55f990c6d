// Stand-in for the QuestPDF layout engine (not served by any registry): the colour of a line.
using QuestPDF.Drawing;

namespace QuestPDF.Fluent;

public class LineDescriptor
{
    private readonly Block? block;

    internal LineDescriptor(Block? block) => this.block = block;

    public LineDescriptor LineColor(string color)
    {
        if (block is LineBlock line)
            line.Color = color;
        return this;
    }
}
