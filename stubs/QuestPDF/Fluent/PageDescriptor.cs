// Stand-in for the QuestPDF layout engine (not served by any registry): one page setting (size, margins, default text style) and its content.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class PageDescriptor
{
    internal float Width { get; private set; } = PageSizes.A4.Width;
    internal float Height { get; private set; } = PageSizes.A4.Height;
    internal float MarginTopPoints { get; private set; }
    internal float MarginRightPoints { get; private set; }
    internal float MarginBottomPoints { get; private set; }
    internal float MarginLeftPoints { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
    internal List<Block> Blocks { get; } = new();

    public void Size(float width, float height, Unit unit = Unit.Point)
    {
        Width = width.ToPoints(unit);
        Height = height.ToPoints(unit);
    }

    public void Size(PageSize size) => Size(size.Width, size.Height);

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginTop(value, unit);
        MarginLeft(value, unit);
        MarginRightPoints = MarginBottomPoints = value.ToPoints(unit);
    }

    public void MarginTop(float value, Unit unit = Unit.Point) => MarginTopPoints = value.ToPoints(unit);

    public void MarginLeft(float value, Unit unit = Unit.Point) => MarginLeftPoints = value.ToPoints(unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle.Default);

    public IContainer Content() => new Container(Blocks);
}
