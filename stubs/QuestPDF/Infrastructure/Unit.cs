// Stand-in for the QuestPDF layout engine (not served by any registry): the units sizes are given in.
namespace QuestPDF.Infrastructure;

public enum Unit
{
    Point,
    Millimetre,
}
