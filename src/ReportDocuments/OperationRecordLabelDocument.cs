/*
 * Renders an operation record as a one-page, right-to-left PDF label through QuestPDF, using the
 * model given to the constructor. Compose sets the small page size, the margin and the default
 * Cairo 9-point text, then passes the page content to ComposeContent. ComposeContent lays out one
 * row of three parts: a 90-point column with clinic name, phone and an optional base64 logo; a
 * one-point vertical divider; and a column filling the remaining width with patient, operation,
 * date, doctor and three money lines.
 */
using ClinicModel.OperationRecordSection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;

namespace ClinicService.ReportDocuments
{
    public class OperationRecordLabelDocument : IDocument
    {
        /// <summary>
        /// Set once in the constructor and read by ComposeContent while the document is composed.
        /// </summary>
        private OperationRecordLabelModel labelModel;

        public OperationRecordLabelDocument(OperationRecordLabelModel data)
        {
            labelModel = data;
        }

        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

        public void Compose(IDocumentContainer container)
        {
            container.Page(page =>
            {
                page.Size(242.65f, 153f, Unit.Point); 
                page.Margin(2, Unit.Point);
                page.DefaultTextStyle(t => t.FontFamily("Cairo").FontSize(9).DirectionFromRightToLeft());
                page.Content().Element(ComposeContent);
            });
        }

        private void ComposeContent(IContainer container)
        {
            container.Row(row =>
            {
                row.Spacing(5); 

                row.ConstantItem(90).Column(rightCol =>
                {
                    rightCol.Item().AlignRight().Text(labelModel.ClinicName).Bold();
                    rightCol.Item().AlignRight().Text("الهاتف: " + labelModel.ClinicPhone);
                     
                    // Takes either raw base64 or a data-URL form. For input such as
                    // "data:image/png;base64,AAAA" only the segment after the first comma is
                    // decoded. Bad base64 or unreadable image bytes fall into the catch, which
                    // prints a red warning where the logo would be.
                    if (!string.IsNullOrEmpty(labelModel.ClinicLogoBase64))
                    {
                        try
                        {
                            string base64 = labelModel.ClinicLogoBase64;
                            if (base64.Contains(","))
                            {
                                base64 = base64.Split(',')[1];
                            }
                            var bytes = Convert.FromBase64String(base64);
                            rightCol.Item().AlignCenter()
                                .Height(40, Unit.Point)
                                .Image(bytes)
                                .FitHeight();
                        }
                        catch
                        {
                            rightCol.Item().Text("⚠️ فشل تحميل الشعار").FontColor(Colors.Red.Medium).AlignCenter();
                        }
                    }
                    else
                    {
                        rightCol.Item().Text(""); // الشعار مش موجود
                    }
                });

                // الخط الفاصل
                row.ConstantItem(1).LineVertical(1).LineColor(Colors.Grey.Lighten2);

                // العمود الشمال (المعلومات)
                row.RelativeItem().Column(leftCol =>
                {
                    leftCol.Item().AlignRight().Text("اسم المريض : " + labelModel.PatientName).Bold();
                    leftCol.Item().AlignRight().Text("العملية : " + labelModel.OperationName);
                    leftCol.Item().AlignRight().Text("التاريخ : " + labelModel.OperationDate);
                    leftCol.Item().AlignRight().Text("الطبيب  : " + labelModel.DoctorName);
                     
                    leftCol.Item().AlignRight().Text($"التكلفة : {labelModel.Cost:0.00} ج").FontColor(Colors.Green.Darken2);
                    leftCol.Item().AlignRight().Text($"المدفوع : {labelModel.TotalPaid:0.00} ج").FontColor(Colors.Blue.Medium);
                    // The remaining amount is computed here and is not read from the model. Cost
                    // 150.00 with TotalPaid 100.00 prints 50.00, and an overpayment prints a
                    // negative figure.
                    leftCol.Item().AlignRight().Text($"المتبقي : {(labelModel.Cost - labelModel.TotalPaid):0.00} ج").FontColor(Colors.Red.Medium);
                });
            });
        }
    }
}
