// Stand-in for the QuestPDF layout engine (not served by any registry): lays each page's blocks out top to bottom, one
// under the other, starting a new page of the same size when one is full, and saves the PDF.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal static class PdfRenderer
{
    public static void Render(IDocument document, string filePath)
    {
        FontResolver.Register();
        var container = new DocumentContainer();
        document.Compose(container);
        using var pdf = new PdfDocument();
        pdf.Info.Title = document.GetMetadata().Title ?? "";
        foreach (var page in container.Pages)
            DrawPage(pdf, page);
        pdf.Save(filePath);
    }

    private static void DrawPage(PdfDocument pdf, PageDescriptor spec)
    {
        double left = spec.MarginLeftPoints;
        double width = spec.Width - spec.MarginLeftPoints - spec.MarginRightPoints;
        double bottom = spec.Height - spec.MarginBottomPoints;
        XGraphics? gfx = null;
        double y = 0;

        void NewPage()
        {
            gfx?.Dispose();
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(spec.Width);
            page.Height = XUnit.FromPoint(spec.Height);
            gfx = XGraphics.FromPdfPage(page);
            y = spec.MarginTopPoints;
        }

        NewPage();
        foreach (var block in spec.Blocks)
        {
            XFont? font = block is TextBlock t ? Font(t.Text, t.Size ?? spec.TextStyle.Size, t.Bold) : null;
            double height = block switch
            {
                TextBlock => font!.GetHeight(),
                ImageBlock image => block.Height ?? image.Image.PointHeight * Math.Min(1, width / image.Image.PointWidth),
                LineBlock line => line.Thickness,
                SpaceBlock space => space.Size,
                _ => 0,
            };
            // QuestPDF throws a layout exception when content cannot fit even on an empty page,
            // but this stub draws such a block on the fresh page anyway, past its bottom margin.
            if (y + height > bottom && y > spec.MarginTopPoints)
                NewPage();
            var box = new XRect(left, y, width, height);
            switch (block)
            {
                case TextBlock text:
                    // The text is drawn on one line without wrapping, unlike QuestPDF, which wraps
                    // text to the available width.
                    gfx!.DrawString(text.Text, font!, new XSolidBrush(Color(text.Color)), box, Format(block.Align));
                    break;
                case ImageBlock image:
                    double scale = Math.Min(width / image.Image.PointWidth, height / image.Image.PointHeight);
                    double w = image.Image.PointWidth * scale;
                    double x = block.Align switch { Alignment.Center => left + (width - w) / 2, Alignment.Right => left + width - w, _ => left };
                    gfx!.DrawImage(image.Image, x, y, w, image.Image.PointHeight * scale);
                    break;
                case LineBlock line:
                    gfx!.DrawLine(new XPen(Color(line.Color), line.Thickness), left, y, left + width, y);
                    break;
            }
            y += height;
        }
        gfx?.Dispose();
    }

    /// <summary>Text that Windows-1252 holds is written with that encoding, the rest as Unicode.</summary>
    private static XFont Font(string text, double size, bool bold)
    {
        bool ansi = text.All(c => c < 0x80 || (c >= 0xA0 && c <= 0xFF));
        var options = new XPdfFontOptions(ansi ? PdfFontEncoding.WinAnsi : PdfFontEncoding.Unicode);
        return new XFont("DejaVu Sans", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, options);
    }

    private static XColor Color(string? hex) =>
        hex == null ? XColors.Black : XColor.FromArgb(Convert.ToInt32(hex.TrimStart('#'), 16) | unchecked((int)0xFF000000));

    private static XStringFormat Format(Alignment align) => align switch
    {
        Alignment.Center => XStringFormats.TopCenter,
        Alignment.Right => XStringFormats.TopRight,
        _ => XStringFormats.TopLeft,
    };
}
