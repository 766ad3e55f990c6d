/*
 * Renders one prescription as a PDF page with QuestPDF. Compose picks the paper size, margins and
 * a right-to-left default text style, then hands the page body to ComposeContent. ComposeContent
 * reads only the stored print model and stacks, top to bottom, a clinic header with optional logo,
 * patient and doctor details, a numbered medicine table, optional notes and a signature line.
 */
using ClinicModel.OperationRecordSection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Linq;

namespace ClinicService.ReportDocuments
{
    public class PrescriptionDocument : IDocument
    {
        /// <summary>
        /// Set once by the constructor and read by both Compose and ComposeContent; a null model
        /// fails as soon as Compose reads PaperSize.
        /// </summary>
        private readonly OperationRecordPrescriptionPrintModel prescriptionModel;

        public PrescriptionDocument(OperationRecordPrescriptionPrintModel model, string? lang)
        {
            prescriptionModel = model;
        }

        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                // Any value other than A5 in any letter case, including null or empty, falls
                // through to A4, because the static string.Equals returns false when either side
                // is null.
                if (string.Equals(prescriptionModel.PaperSize, "A5", StringComparison.OrdinalIgnoreCase))
                {
                    page.Size(PageSizes.A5);
                }
                else
                {
                    page.Size(PageSizes.A4);
                }

                page.Margin(20);
                // Right-to-left becomes the default for every text element, so each label is
                // written before its value and reads first from the right.
                page.DefaultTextStyle(t => t.FontFamily("Cairo").FontSize(12).DirectionFromRightToLeft());

                // Content
                page.Content().Element(ComposeContent);
            });
        }

        private void ComposeContent(IContainer container)
        {
            container.Column(col =>
            {
                // ===== Header (clinic) =====
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text(prescriptionModel.ClinicName!).Bold().FontSize(18);
                        // hh:mm tt gives a 12-hour clock with the current culture's AM/PM
                        // designator, so a time of 14:05 prints as 02:05 followed by the afternoon
                        // marker.
                        left.Item().Text($"{prescriptionModel.PrescriptionDateTime:yyyy/MM/dd hh:mm tt}").FontColor(Colors.Grey.Darken1);
                    });

                    row.ConstantItem(90).Height(70).AlignRight().Element(e =>
                    {
                        if (!string.IsNullOrEmpty(prescriptionModel.ClinicLogoBase64))
                        {
                            try
                            {
                                var b64 = prescriptionModel.ClinicLogoBase64;
                                // Drops a data-URI prefix by keeping only the text after the first
                                // comma, so just the encoded payload reaches the decoder.
                                if (b64.Contains(",")) b64 = b64.Split(',')[1];
                                var bytes = Convert.FromBase64String(b64);
                                e.Image(bytes).FitArea();
                            }
                            catch
                            {
                                // Malformed base64 makes FromBase64String throw; the exception is
                                // swallowed and blank text is drawn so the page still renders
                                // without a logo.
                                e.Text(" ");
                            }
                        }
                        else
                        {
                            e.Text(" ");
                        }
                    });
                });

                col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                // ===== Patient meta =====
                col.Item().Row(row =>
                {
                    row.RelativeItem().Text("المريض: " + prescriptionModel.PatientName).Bold();

                    row.RelativeItem().AlignRight().Text("الطبيب: " + prescriptionModel.DoctorName).Bold();
                });

                col.Item().Row(row =>
                {
                    row.RelativeItem().Text("الإجراء: " + prescriptionModel.OperationName);
                    row.RelativeItem().AlignRight().Text("كود المريض: " + prescriptionModel.PatientCode);
                });

                // The phone line is left out when blank, so later sections move up instead of
                // showing an empty label.
                if (!string.IsNullOrWhiteSpace(prescriptionModel.PatientMobile))
                    col.Item().Text("رقم الهاتف: " + prescriptionModel.PatientMobile);

                col.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                // ===== Prescription Rx =====
                col.Item().Text("Rx").Bold().FontSize(16);

                col.Item().PaddingTop(6).Table(table =>
                {
                    // A fixed 25-wide number column, then the remaining width shared 3:2:2 among
                    // drug name, dose details and duration.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(25);
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(2);
                        columns.RelativeColumn(2);
                    });

                    table.Header(h =>
                    {
                        h.Cell().Text("#").Bold();
                        h.Cell().Text("الدواء").Bold();
                        h.Cell().Text("الجرعة").Bold();
                        h.Cell().Text("المدة/التوقيت").Bold();
                    });

                    // Counts medicine rows only; the instruction rows added below do not advance
                    // it.
                    int i = 1;
                    foreach (var item in prescriptionModel.Items)
                    {
                        // Takes the first non-null name; an empty string is not null, so an empty
                        // MedicineName prints blank rather than falling back to the next name.
                        var drugName = item.MedicineName ?? item.PrescriptionDrugName ?? item.CustomDrugName ?? "-";
                        // Blank parts are dropped before joining, e.g. Dose 500mg, no Frequency
                        // and Route oral give 500mg - oral; all three blank leave an empty cell.
                        var doseRoute = string.Join(" - ",
                            new[] { item.Dose, item.Frequency, item.Route }.Where(x => !string.IsNullOrWhiteSpace(x)));
                        var durationTiming = string.Join(" - ",
                            new[] { item.Duration, item.Timing }.Where(x => !string.IsNullOrWhiteSpace(x)));

                        table.Cell().Text(i.ToString()).FontColor(Colors.Grey.Darken2);
                        table.Cell().Text(drugName).Bold();
                        table.Cell().Text(doseRoute);
                        table.Cell().Text(durationTiming);

                        if (!string.IsNullOrWhiteSpace(item.Instructions))
                        {
                            // Spanning all four columns gives the instructions a full row of their
                            // own; a single cell would take one column and push the next item's
                            // cells out of line.
                            table.Cell().ColumnSpan(4).PaddingBottom(6)
                                 .Text("تعليمات: " + item.Instructions).FontColor(Colors.Grey.Darken2).FontSize(10);
                        }

                        i++;
                    }
                });

                // ===== Notes =====
                if (!string.IsNullOrWhiteSpace(prescriptionModel.Notes))
                {
                    // Notes appear only when non-blank, while the signature line after them is
                    // printed on every prescription.
                    col.Item().PaddingTop(10).Text("ملاحظات: " + prescriptionModel.Notes).FontColor(Colors.Grey.Darken2);
                }

                // ===== Footer (signature) =====
                col.Item().PaddingTop(20).AlignRight().Text("التوقيع: ____________________");
            });
        }
    }
}
