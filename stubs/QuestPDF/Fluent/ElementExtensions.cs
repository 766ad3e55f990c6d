// Stand-in for the QuestPDF layout engine (not served by any registry): the container members the documents call.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    private static Container Of(IContainer container) => (Container)container;

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(new ColumnDescriptor(Of(container)));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(new RowDescriptor(Of(container)));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) => handler(new TableDescriptor(Of(container)));

    public static IContainer AlignRight(this IContainer container) => Of(container).With(align: Alignment.Right);

    public static IContainer AlignCenter(this IContainer container) => Of(container).With(align: Alignment.Center);

    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) => Of(container).With(height: value.ToPoints(unit));

    /// <summary>
    /// Ignores the count, unlike QuestPDF, where the cell spans that many columns.
    /// </summary>
    public static ITableCellContainer ColumnSpan(this ITableCellContainer container, int columns) => container;

    /// <summary>The space above the content is drawn; the space below it is not.</summary>
    public static IContainer PaddingTop(this IContainer container, float value) => Of(container).Add(new SpaceBlock(value));

    /// <summary>
    /// Adds space above only, unlike QuestPDF, which also pads below.
    /// </summary>
    public static IContainer PaddingVertical(this IContainer container, float value) => container.PaddingTop(value);

    public static IContainer PaddingBottom(this IContainer container, float value) => container;

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var block = new TextBlock(text ?? "");
        Of(container).Add(block);
        return new TextBlockDescriptor(block);
    }

    /// <summary>Reads the image at once, so bytes that are no image throw here, as the documents expect.</summary>
    public static ImageDescriptor Image(this IContainer container, byte[] imageData)
    {
        Of(container).Add(new ImageBlock(imageData));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
    {
        var block = new LineBlock(thickness);
        Of(container).Add(block);
        return new LineDescriptor(block);
    }

    /// <summary>
    /// Draws nothing, and a colour set on the result is dropped, unlike QuestPDF, which draws a
    /// vertical line.
    /// </summary>
    public static LineDescriptor LineVertical(this IContainer container, float thickness) => new(null);
}
