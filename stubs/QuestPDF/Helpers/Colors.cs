// Stand-in for the QuestPDF layout engine (not served by any registry): the colours the documents use, as hex strings.
namespace QuestPDF.Helpers;

public static class Colors
{
    public static class Red
    {
        public const string Medium = "#F44336";
    }

    public static class Green
    {
        public const string Darken2 = "#388E3C";
    }

    public static class Blue
    {
        public const string Medium = "#2196F3";
    }

    public static class Grey
    {
        public const string Lighten2 = "#E0E0E0";
        public const string Darken1 = "#757575";
        public const string Darken2 = "#616161";
    }
}
