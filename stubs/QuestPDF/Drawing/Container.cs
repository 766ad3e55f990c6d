// Stand-in for the QuestPDF layout engine (not served by any registry): a place in a page: adds its blocks to the page's list, with its alignment and height.
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal sealed class Container(List<Block> blocks) : ITableCellContainer
{
    private Alignment align;
    private float? height;

    public Container With(Alignment? align = null, float? height = null) =>
        new(blocks) { align = align ?? this.align, height = height ?? this.height };

    public Container Add(Block block)
    {
        block.Align = align;
        block.Height = height;
        blocks.Add(block);
        return this;
    }
}
