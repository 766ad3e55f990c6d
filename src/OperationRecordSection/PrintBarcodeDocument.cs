/*
 * Builds a one-page QuestPDF label with a drug name on top, a barcode image in the middle and the
 * barcode value printed below it. The caller passes in the text and the already-rendered image
 * bytes. Compose sets up the page, and ComposeContent lays out the three rows.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ClinicService.OperationRecordSection
{
    public class PrintBarcodeDocument : IDocument
    {
        private readonly string drugName;
        private readonly string barcodeValue;
        private readonly byte[] barcodeImageBytes;

        public PrintBarcodeDocument(string drugName, string barcodeValue, byte[] barcodeImageBytes)
        {
            this.drugName = drugName;
            this.barcodeValue = barcodeValue;
            this.barcodeImageBytes = barcodeImageBytes;
        }

        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                // Width and height are in points, QuestPDF's default unit, so the label is twice
                // as wide as it is tall.
                page.Size(283.5f, 141.75f);
                page.Margin(5);
                page.DefaultTextStyle(t => t.FontFamily("Cairo").FontSize(10));
                page.Content().Element(ComposeContent);
            });
        }

        private void ComposeContent(IContainer container)
        {
            container.Column(col =>
            {
                col.Spacing(5);
                col.Item().AlignCenter().Text(drugName).FontSize(13).Bold();

                col.Item().AlignCenter().Height(70)
                .Element(c =>
                {
                    // FitArea scales the image to fit inside the 70-point-high row while keeping
                    // its aspect ratio.
                    c.Image(barcodeImageBytes).FitArea();
                });

                col.Item().AlignCenter().Text(barcodeValue).FontSize(12);
            });
        }
    }
}
