// Stand-in for the QuestPDF layout engine (not served by any registry): empty space (padding).
namespace QuestPDF.Drawing;

internal sealed class SpaceBlock(float size) : Block
{
    public float Size { get; } = size;
}
