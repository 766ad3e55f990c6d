using ClinicModel.OperationRecordSection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;

namespace ClinicService.ReportDocuments
{
    public class OperationRecordLabelDocument : IDocument
    {
        private OperationRecordLabelModel dte;

        public OperationRecordLabelDocument(OperationRecordLabelModel data)
        {
            dte = data;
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
                    rightCol.Item().AlignRight().Text(dte.ClinicName).Bold();
                    rightCol.Item().AlignRight().Text("الهاتف: " + dte.ClinicPhone);
                     
                    if (!string.IsNullOrEmpty(dte.ClinicLogoBase64))
                    {
                        try
                        {
                            string base64 = dte.ClinicLogoBase64;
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
                    leftCol.Item().AlignRight().Text("اسم المريض : " + dte.PatientName).Bold();
                    leftCol.Item().AlignRight().Text("العملية : " + dte.OperationName);
                    leftCol.Item().AlignRight().Text("التاريخ : " + dte.OperationDate);
                    leftCol.Item().AlignRight().Text("الطبيب  : " + dte.DoctorName);
                     
                    leftCol.Item().AlignRight().Text($"التكلفة : {dte.Cost:0.00} ج").FontColor(Colors.Green.Darken2);
                    leftCol.Item().AlignRight().Text($"المدفوع : {dte.TotalPaid:0.00} ج").FontColor(Colors.Blue.Medium);
                    leftCol.Item().AlignRight().Text($"المتبقي : {(dte.Cost - dte.TotalPaid):0.00} ج").FontColor(Colors.Red.Medium);
                });
            });
        }
    }
}
