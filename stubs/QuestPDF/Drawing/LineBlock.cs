// Stand-in for the QuestPDF layout engine (not served by any registry): a horizontal line across the content width.
namespace QuestPDF.Drawing;

internal sealed class LineBlock(float thickness) : Block
{
    public float Thickness { get; } = thickness;
    public string? Color { get; set; }
}
