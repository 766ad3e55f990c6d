/*
 * Renders a clinic operation receipt as one narrow QuestPDF page. The page holds a header with the
 * clinic name, an optional logo and patient details, then a table of the operation records, then
 * the payment figures. The constructor stores the receipt model and the record list. Compose sizes
 * the page from the number of records and hands the page content to ComposeContent, which stacks
 * the sections in a single column. ComposeContent may rewrite the model's logo string in place.
 */
using System;
using System.Collections.Generic;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;

public class OperationRecordReceiptDocument : IDocument
{
    /// <summary>
    /// Both fields keep the references passed to the constructor, and operationRecords must be
    /// non-null because Compose reads its Count.
    /// </summary>
    private OperationRecordReceiptModel receiptModel;
    private List<OperationRecord> operationRecords;

    public OperationRecordReceiptDocument(OperationRecordReceiptModel model, List<OperationRecord> list)
    {
        this.receiptModel = model;
        this.operationRecords = list;
    }

    public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

    public void Compose(IDocumentContainer container)
    {
        int recordCount = this.operationRecords.Count;
        // Height in millimetres starts at 100 and adds 14 per record, then is clamped to 140–500.
        // For example, 3 records give 142, 1 record gives 114 which is raised to 140, and 30
        // records give 520 which is cut to 500.
        int calculatedHeight = 100 + (recordCount * 14);
        int finalHeight = Math.Clamp(calculatedHeight, 140, 500);

        container.Page(page =>
        {
            // The width is fixed at 80 mm, so only the height changes with the number of records.
            page.Size(80, finalHeight, Unit.Millimetre);
            page.Margin(5);
            page.DefaultTextStyle(t => t.FontFamily("Cairo").FontSize(14).DirectionFromRightToLeft());
            page.Content().Element(ComposeContent);
        });
    }

    private void ComposeContent(IContainer container)
    {
        container.Column(col =>
        {
            col.Item().AlignCenter().Text(receiptModel.ClinicName).FontSize(16).Bold();
            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken1);

            col.Item().Row(row =>
            {
                row.Spacing(5);
                // The logo slot has a fixed width and stays empty when no logo string is set, so
                // the info column keeps the same position.
                row.ConstantItem(50).Column(logoCol =>
                {
                    if (!string.IsNullOrEmpty(receiptModel.ClinicLogoBase64))
                    {
                        try
                        {
                            // For a data-URI style value, only the text after the first comma is
                            // kept, and it is written back to the model, so a later render decodes
                            // the stripped string directly.
                            if (receiptModel.ClinicLogoBase64.Contains(","))
                            {
                                receiptModel.ClinicLogoBase64 = receiptModel.ClinicLogoBase64.Split(',')[1];
                            }
                            
                            byte[] logoBytes = Convert.FromBase64String(receiptModel.ClinicLogoBase64);
                            logoCol.Item().Height(70).Image(logoBytes).FitArea();
                        }
                        catch 
                        {
                            // Any exception from decoding or placing the image shows a red warning
                            // mark instead, so the rest of the receipt still renders.
                            logoCol.Item().Text("⚠️").FontColor(Colors.Red.Medium);
                        }
                    }
                });

                row.RelativeItem().AlignRight().Column(info =>
                {
                    info.Item().AlignRight().Text($"المريض: {receiptModel.PatientName}");
                    info.Item().AlignRight().Text($"الدكتور: {receiptModel.DoctorName}");
                    info.Item().AlignRight().Text($"التاريخ: {receiptModel.OperationDate:yyyy/MM/dd}");
                });
            });

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken1);

            col.Item().AlignRight().PaddingTop(5).Table(table =>
            {
                // The operation name column gets twice the width of the price and count columns.
                table.ColumnsDefinition(c => { c.RelativeColumn(1); c.RelativeColumn(1); c.RelativeColumn(2); });
                table.Header(h => {
                    h.Cell().AlignRight().Text("السعر").Bold();
                    h.Cell().AlignRight().Text("العدد").Bold();
                    h.Cell().AlignRight().Text("الإجراء").Bold();
                });

                foreach (var item in operationRecords)
                {
                    // Cost is printed with two decimals, and a record with no Operation shows a
                    // dash in its name cell.
                    table.Cell().AlignRight().Text(item.Cost.ToString("0.00"));
                    table.Cell().AlignRight().Text(item.Count.ToString());
                    table.Cell().AlignRight().Text(item.Operation?.Name ?? "-");
                }
            });

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken1);
            col.Item().AlignRight().Column(info =>
            {
                info.Item().AlignRight().Text($"الإجمالي: {receiptModel.Total:0.00} ج");
                info.Item().AlignRight().Text($"الخصم: {receiptModel.Discount:0.00} ج");
                info.Item().AlignRight().Text($"المدفوع: {receiptModel.Paid:0.00} ج");
                // The remaining amount is computed here as Total minus Paid rather than read from
                // the model.
                info.Item().AlignRight().Text($"المتبقي: {receiptModel.Total - receiptModel.Paid:0.00} ج");
            });
        });
    }
}
