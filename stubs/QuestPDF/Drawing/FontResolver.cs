// Stand-in for the QuestPDF layout engine (not served by any registry): PDFsharp finds no fonts by itself on Linux, so every
// family the documents name is drawn in DejaVu Sans (it has Latin and Arabic letters), read from the
// operating system's font folders (Debian's fonts-dejavu-core puts it in /usr/share/fonts); Arial
// stands in where DejaVu Sans is missing (Windows).
using PdfSharp.Fonts;

namespace QuestPDF.Drawing;

internal sealed class FontResolver : IFontResolver
{
    private static readonly object Gate = new();
    private static readonly string[] RegularFiles = ["DejaVuSans.ttf", "arial.ttf"];
    private static readonly string[] BoldFiles = ["DejaVuSans-Bold.ttf", "arialbd.ttf"];

    /// <summary>Sets this resolver unless the host has set one.</summary>
    public static void Register()
    {
        lock (Gate)
        {
            GlobalFontSettings.FontResolver ??= new FontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // Bold takes the bold file where there is one, else PDFsharp thickens the regular face.
        bool boldFile = bold && Find(BoldFiles) != null;
        return new FontResolverInfo(boldFile ? "bold" : "regular", bold && !boldFile, italic);
    }

    public byte[]? GetFont(string faceName)
    {
        var path = Find(faceName == "bold" ? BoldFiles : RegularFiles)
            ?? throw new InvalidOperationException("No DejaVu Sans or Arial font file found under " + string.Join(", ", Folders()));
        return File.ReadAllBytes(path);
    }

    private static IEnumerable<string> Folders() =>
        new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }
            .Where(f => f != "" && Directory.Exists(f));

    private static string? Find(string[] fileNames) =>
        fileNames.SelectMany(name => Folders().SelectMany(f => Directory.EnumerateFiles(f, name, SearchOption.AllDirectories)))
            .FirstOrDefault();
}
