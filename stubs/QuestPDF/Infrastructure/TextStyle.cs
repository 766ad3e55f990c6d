// Stand-in for the QuestPDF layout engine (not served by any registry): the font of a text; only the size is drawn, every family is drawn in the stand-in's one font.
namespace QuestPDF.Infrastructure;

public record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal string? Family { get; init; }
    internal float Size { get; init; } = 12;
    internal bool RightToLeft { get; init; }
}
