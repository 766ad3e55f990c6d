// Stand-in for the QuestPDF layout engine (not served by any registry): one thing laid out on the page, under the one before.
namespace QuestPDF.Drawing;

internal abstract class Block
{
    public Alignment Align { get; set; }
    public float? Height { get; set; }
}
