// Stand-in for the QuestPDF layout engine (not served by any registry): a page size in points.
namespace QuestPDF.Helpers;

public class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }
}
