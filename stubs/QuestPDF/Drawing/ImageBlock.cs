// Stand-in for the QuestPDF layout engine (not served by any registry): an image, read when the document places it.
using PdfSharp.Drawing;

namespace QuestPDF.Drawing;

internal sealed class ImageBlock(byte[] data) : Block
{
    public XImage Image { get; } = XImage.FromStream(new MemoryStream(data));
}
