// Stand-in for the QuestPDF layout engine (not served by any registry): how an image fits its place; the stand-in always scales it to fit, keeping its aspect ratio.
namespace QuestPDF.Fluent;

public class ImageDescriptor
{
    public ImageDescriptor FitArea() => this;

    public ImageDescriptor FitHeight() => this;
}
