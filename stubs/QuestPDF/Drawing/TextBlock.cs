// Stand-in for the QuestPDF layout engine (not served by any registry): one line of text.
namespace QuestPDF.Drawing;

internal sealed class TextBlock(string text) : Block
{
    public string Text { get; } = text;
    public float? Size { get; set; }
    public bool Bold { get; set; }
    public string? Color { get; set; }
}
