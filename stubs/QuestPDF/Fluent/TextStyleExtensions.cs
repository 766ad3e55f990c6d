// Stand-in for the QuestPDF layout engine (not served by any registry): the text style members the documents set.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };

    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };

    public static TextStyle DirectionFromRightToLeft(this TextStyle style) => style with { RightToLeft = true };
}
