// Stand-in for the QuestPDF layout engine (not served by any registry): the paper sizes the documents use.
namespace QuestPDF.Helpers;

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
    public static PageSize A5 => new(420f, 595.4f);
}
