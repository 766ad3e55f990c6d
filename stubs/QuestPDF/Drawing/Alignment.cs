// Stand-in for the QuestPDF layout engine (not served by any registry): where a text or image stands across the page.
namespace QuestPDF.Drawing;

internal enum Alignment
{
    Left,
    Center,
    Right,
}
