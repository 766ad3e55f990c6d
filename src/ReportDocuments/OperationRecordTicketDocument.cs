/*
 * Renders an operation record as a one-page, right-to-left ticket PDF with QuestPDF.
 * ComposeContent stacks four label/value rows, each built by AddRow. AddRow shrinks the value's
 * font as the text gets longer and keeps the value on one line through ToSingleLine.
 */
using ClinicModel.OperationRecordSection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;
 
namespace ClinicService.ReportDocuments
{
    public class OperationRecordTicketDocument : IDocument
    {
        private OperationRecordTicketModel ticketModel;

        public OperationRecordTicketDocument(OperationRecordTicketModel data)
        {
            ticketModel = data;
        }

        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                page.MarginTop(2, Unit.Point);
                page.MarginLeft(2, Unit.Point);
              // --- القياسات: 10cm x 5cm ---
                page.Size(283.5f, 141.75f, Unit.Point);
                page.DefaultTextStyle(t => t.FontFamily("Cairo").FontSize(18).DirectionFromRightToLeft());
                page.Content().Element(ComposeContent);
            });
        }

        private void ComposeContent(IContainer container)
        {
            container.Column(col =>
            {
                AddRow(col, ":اسم المريض", ticketModel.PatientName);
                AddRow(col, ":الطبيب", ticketModel.DoctorName);
                AddRow(col, ":الفحص", ticketModel.OperationName);
                // The stored date string is parsed with the current culture and reprinted as
                // year/month/day in the invariant culture, so a string that cannot be parsed
                // throws here while the document is composed.
                AddRow(col, ":التاريخ", DateTime.Parse(ticketModel.OperationDate).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
            });
        }

        private string ToSingleLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            // Non-breaking spaces stop the value from wrapping at word gaps inside its 170-point
            // cell; null, empty or blank text becomes an empty string.
            return text.Replace(" ", "\u00A0");
        }

        private void AddRow(ColumnDescriptor col, string label, string value)
        {
            col.Item().Row(row =>
            {
                // The length picks the size: 15 characters gives 18, 25 gives 14, 35 gives 12, and
                // anything longer gives 10. A null value yields a null length, which matches only
                // the discard and so also gets 10.
                int fontSize = value?.Length switch
                {
                    <= 20 => 18,
                    <= 30 => 14,
                    <= 40 => 12,
                    _ => 10
                };

                // القيمة في اليسار
                row.ConstantItem(170).AlignRight().Text(ToSingleLine(value ?? ""))
                    .FontSize(fontSize)
                    .Bold();

                // الليبل في اليمين
                row.RelativeItem().AlignRight()
                    .Text(label).FontSize(18).Bold();

                row.Spacing(1);
 
            });
        }


    }
}
