// Stand-in for the QuestPDF layout engine (not served by any registry): converts sizes to points.
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal static class UnitExtensions
{
    public static float ToPoints(this float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;
}
