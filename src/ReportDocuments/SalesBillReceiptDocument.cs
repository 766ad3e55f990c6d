/*
 * Renders a sales bill as a narrow receipt page with QuestPDF. Compose sizes the page from the
 * number of line items, then ComposeContent derives the totals from the item list and the bill's
 * receipts before laying out the clinic name, a logo and details row, an item table and a totals
 * block. The bill, its Clinic, Patient and SalesBillReceipt collection, and the item list are all
 * dereferenced without null checks.
 */
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusModel.StockTransactionSection.Sales;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClinicService.ReportDocuments
{
    public class SalesBillReceiptDocument : IDocument
    {
        private readonly SalesBill salesBill;
        /// <summary>
        /// Drives both the page height in Compose and every figure in the table and totals; items
        /// are never read from the bill itself.
        /// </summary>
        private readonly List<SalesBillDetailsReportModel> billItems;

        public SalesBillReceiptDocument(SalesBill data, List<SalesBillDetailsReportModel> items)
        {
            salesBill = data;
            billItems = items;
        }

        public DocumentMetadata GetMetadata() => DocumentMetadata.Default;

        public void Compose(IDocumentContainer container)
        {
            int itemCount = billItems.Count;
            // حساب تقديري للارتفاع
            int estimatedHeight = 100 + (itemCount * 14);
            // Each item is budgeted 14 mm on top of 100 mm for header and totals, then clamped: 3
            // items give 142 mm, no items raise 100 to 140, and 30 items cut 520 to 500.
            int finalHeight = Math.Clamp(estimatedHeight, 140, 500);

            container.Page(page =>
            {
                // Width is fixed for 80 mm roll paper; content taller than the clamped height
                // continues on another page of the same size.
                page.Size(80, finalHeight, Unit.Millimetre); // 80mm x contentHeight

                // Minimal margins for receipt format
                page.Margin(1);

                page.DefaultTextStyle(t => t.FontFamily("Cairo").FontSize(10).DirectionFromRightToLeft());
                page.Content().Element(ComposeContent);
            });
        }

        private void ComposeContent(IContainer container)
        {
            // Calculate total before discount: (Count * ItemPrice) for each item
            var totalBeforeDiscount = billItems.Sum(i => i.Count * i.ItemPrice);
            // ItemDiscount is per unit, so it is scaled by Count like the price: 3 units at 20
            // with 2 off each give 60 before discount and 6 discount.
            var discount = billItems.Sum(i => i.Count * i.ItemDiscount);
            // Taken from each line's stored Total rather than derived from the two sums above, so
            // the summary prints the stored figures as they are.
            var totalAfterDiscount = billItems.Sum(i => i.Total); // This is already after discount
            // Sums every payment recorded on the bill; with no receipts paid is 0 and the full
            // discounted total remains.
            var paid = salesBill.SalesBillReceipt.Sum(r => r.Paid);
            // Goes negative when payments exceed the discounted total, and is printed with its
            // minus sign.
            var remaining = totalAfterDiscount - paid;

            container.Column(col =>
            {
                // العنوان
                col.Item().AlignCenter().Text(salesBill.Clinic.Name).Bold().FontSize(14);

                // خط فاصل قصير
                col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken1);

                // رأس الفاتورة مع اللوجو
                col.Item().Row(row =>
                {
                    // The fixed 45-wide logo column is reserved even when the clinic has no logo,
                    // so the details column keeps the same width.
                    row.Spacing(1);

                    // عمود اللوجو
                    row.ConstantItem(45).Column(logoCol =>
                    {
                        if (!string.IsNullOrEmpty(salesBill.Clinic.Logo))
                        {
                            try
                            {
                                // تنظيف Base64 مع معالجة آمنة
                                var cleanBase64 = salesBill.Clinic.Logo;
                                if (cleanBase64.Contains(","))
                                {
                                    // Keeps only the text after the first comma, dropping a
                                    // data-URI header so the decoder gets just the base64 payload.
                                    cleanBase64 = cleanBase64.Split(',')[1];
                                }

                                var logoBytes = Convert.FromBase64String(cleanBase64);
                                logoCol.Item().Height(60).Image(logoBytes).FitArea();
                            }
                            catch
                            {
                                // A malformed logo makes the decode throw; a red warning marker
                                // replaces it so the receipt still renders.
                                logoCol.Item().Text("⚠️").FontColor(Colors.Red.Medium);
                            }
                        }
                    });

                    // عمود معلومات الفاتورة
                    row.RelativeItem().AlignRight().Column(info =>
                    {
                        info.Item().AlignRight().Text($"الفاتورة رقم: {salesBill.Code}");
                        info.Item().AlignRight().Text($"الكود: {salesBill.Patient.Code}");
                        info.Item().AlignRight().Text($"التاريخ: {salesBill.ReleaseDate:yyyy/MM/dd}");
                        info.Item().AlignRight().Text($"العميل: {salesBill.Patient.FullName}");
                        info.Item().AlignRight().Text($"الهاتف: {salesBill.Patient.Mobile}");
                    });
                });

                col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken1);

                // الجدول
                col.Item().AlignRight().PaddingTop(5).Table(table =>
                {
                    // Columns are declared left to right, so this reversed order puts the drug
                    // name at the right edge where right-to-left reading starts, with twice the
                    // width of each numeric column.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1); // الإجمالي
                        c.RelativeColumn(1); // خصم
                        c.RelativeColumn(1); // السعر
                        c.RelativeColumn(1); // الكميه
                        c.RelativeColumn(2); // الدواء
                    });

                    // رأس الجدول
                    table.Header(h =>
                    {
                        // Header cells fill columns in declaration order, and each item row below
                        // must add exactly five cells in the same order or values shift into the
                        // wrong columns.
                        h.Cell().AlignRight().Text("الإجمالي").Bold();
                        h.Cell().AlignRight().Text("الخصم").Bold();
                        h.Cell().AlignRight().Text("السعر").Bold();
                        h.Cell().AlignRight().Text("الكميه").Bold();
                        h.Cell().AlignRight().Text("الدواء").Bold();
                    });

                    // بيانات الجدول
                    foreach (var item in billItems)
                    {
                        // Total column: Count * ItemPrice (before discount)
                        table.Cell().AlignRight().Text((item.Count * item.ItemPrice).ToString("0.00"));
                        // Discount column: Count * ItemDiscount
                        table.Cell().AlignRight().Text((item.Count * item.ItemDiscount).ToString("0.00"));
                        // Price column: ItemPrice
                        table.Cell().AlignRight().Text(item.ItemPrice.ToString("0.00"));
                        // Quantity column
                        table.Cell().AlignRight().Text(item.Count.ToString());
                        // Drug name
                        table.Cell().AlignRight().Text(item.DrugName);
                    }
                });

                col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken1);

                // الإجماليات
                col.Item().AlignRight().Column(info =>
                {
                    // Repeats the figures computed at the start of ComposeContent, each formatted
                    // to two decimals with a fixed suffix.
                    info.Item().AlignRight().Text($"الإجمالي: {totalBeforeDiscount:0.00} ج");
                    info.Item().AlignRight().Text($"الخصم: {discount:0.00} ج");
                    info.Item().AlignRight().Text($"بعد الخصم: {totalAfterDiscount:0.00} ج");
                    info.Item().AlignRight().Text($"المدفوع: {paid:0.00} ج");
                    info.Item().AlignRight().Text($"المتبقي: {remaining:0.00} ج");
                });
            });
        }
    }
}
