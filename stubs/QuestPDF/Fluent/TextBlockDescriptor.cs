// Stand-in for the QuestPDF layout engine (not served by any registry): the style of one text.
using QuestPDF.Drawing;

namespace QuestPDF.Fluent;

public class TextBlockDescriptor
{
    private readonly TextBlock block;

    internal TextBlockDescriptor(TextBlock block) => this.block = block;

    public TextBlockDescriptor Bold()
    {
        block.Bold = true;
        return this;
    }

    public TextBlockDescriptor FontSize(float value)
    {
        block.Size = value;
        return this;
    }

    public TextBlockDescriptor FontColor(string color)
    {
        block.Color = color;
        return this;
    }

    public TextBlockDescriptor AlignCenter()
    {
        block.Align = Alignment.Center;
        return this;
    }
}
