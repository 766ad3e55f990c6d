using ClinicModel.OperationRecordSection;
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicService.OperationRecordSection;
using ClosedXML.Excel;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace ClinicService.Tests;

public class OperationRecordSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public OperationRecordSectionTests() => f.Seed(
        new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr. Sami" }, new Doctor { DoctorId = 2, ClinicId = C, Name = "Dr. Lina" },
        new Patient { PatientId = 1, ClinicId = C, Code = 5, FullName = "Mona Adel", Mobile = "01000000000" },
        new Operation { OperationId = 1, ClinicId = C, Name = "Laser session", Cost = 100, IsActive = true });

    public void Dispose() => f.Dispose();

    private IOperationRecordService Records => f.Get<IOperationRecordService>();

    private static OperationRecordViewModel Model(int doctorId = 1, float discount = 0) => new()
    {
        OperationDate = DateTime.UtcNow, PatientId = 1, DoctorId = doctorId, OperationId = 1, ClinicBranchId = ClinicFixture.BranchId,
        Count = 2, Cost = 100, ItemDiscountValue = discount
    };

    [Fact] // OPR-1
    public async Task RecordIsSavedFoundTotalledEditedMarkedAndDeleted()
    {
        f.Grant(PartTypeEnum.OperationRecord, PermissionTypeEnum.DiscountPermission);
        var saved = await Records.Insert(Model(discount: 20), C, U);
        Assert.Equal(180, saved!.FinalTotal);
        Assert.True(await Records.InsertList([Model()], C, U));

        var found = await Records.Search(new OperationRecordSearchModel(), C, U);
        Assert.Equal(2, found.Total);
        object totals = await Records.SearchTotal(new OperationRecordSearchModel(), C, U);
        Assert.Equal(380f, totals.GetType().GetProperty("FinalTotal")!.GetValue(totals));

        saved.Notes = "second visit";
        Assert.Equal("second visit", (await Records.Edit(saved, C, U))!.Notes);
        Assert.True(await Records.ChangeIsDoctorCase(saved.OperationRecordId!.Value, true, C, U));
        Assert.True(f.Db.OperationRecords.Single(s => s.OperationRecordId == saved.OperationRecordId).IsDoctorCase);

        Assert.True(await Records.Delete(saved.OperationRecordId.Value, C, U));
        Assert.Single(f.Db.OperationRecords);
    }

    [Fact]
    public async Task DiscountAboveTheTotalOrWithoutThePermissionIsRefused()
    {
        await Assert.ThrowsAsync<Exception>(() => Records.Insert(Model(discount: 20), C, U));
        f.Grant(PartTypeEnum.OperationRecord, PermissionTypeEnum.DiscountPermission);
        await Assert.ThrowsAsync<Exception>(() => Records.Insert(Model(discount: 250), C, U));
        Assert.Empty(f.Db.OperationRecords);
    }

    [Fact]
    public async Task BundleSessionIsTakenOnSaveAndGivenBackOnDelete()
    {
        f.Seed(new Bundle { BundleId = 1, ClinicId = C, Name = "Five sessions", TotalPrice = 400 },
            new BundleItem { BundleItemId = 1, BundleId = 1, ClinicId = C, OperationId = 1, Count = 3, Price = 80 },
            new PatientBundle { PatientBundleId = 1, ClinicId = C, BundleId = 1, PatientId = 1, ClinicBranchId = 1, PurchaseDate = DateTime.UtcNow });
        var model = Model();
        model.PatientBundleConsuming = new PatientBundleConsumingViewModel { PatientBundleId = 1, BundleItemId = 1 };

        var saved = await Records.Insert(model, C, U);
        Assert.Equal(2, f.Db.PatientBundleConsumings.Single().Consuming);
        Assert.True(f.Db.OperationRecords.Single().IsPaid);
        await Assert.ThrowsAsync<Exception>(() => Records.Insert(model, C, U)); // 2 + 2 > 3

        Assert.True(await Records.DeleteCore(saved!.OperationRecordId!.Value, C, U));
        Assert.Empty(f.Db.PatientBundleConsumings);
        Assert.Empty(f.Db.OperationRecordReceipts);
    }

    [Fact]
    public async Task RestrictedDoctorSeesOnlyTheirRecords()
    {
        await Records.Insert(Model(doctorId: 1), C, U);
        await Records.Insert(Model(doctorId: 2), C, U);
        f.Db.ClinicUsers.Single().RestrictedDoctorId = 2;
        f.Db.SaveChanges();

        var found = await Records.Search(new OperationRecordSearchModel(), C, U);
        Assert.Equal(1, found.Total);
        var other = await Records.GetById(f.Db.OperationRecords.Single(s => s.DoctorId == 1).OperationRecordId, C, U);
        Assert.Null(await Records.Edit(other!, C, U));
    }

    [Fact] // OPR-2
    public async Task PaymentAllocationIsRepairedFromThePatientsUnusedMoney()
    {
        var saved = await Records.Insert(Model(), C, U);
        f.Seed(new PatientMoneyTransaction { PatientMoneyTransactionId = 1, ClinicId = C, CreatedId = U, PatientId = 1, ClinicBranchId = 1, PayCash = 150, TransactionDate = DateTime.UtcNow.AddDays(-1) },
            new PatientMoneyTransaction { PatientMoneyTransactionId = 2, ClinicId = C, CreatedId = U, PatientId = 1, ClinicBranchId = 1, PayCash = 100, TransactionDate = DateTime.UtcNow });
        var id = saved!.OperationRecordId!.Value;

        await Records.FixPaymentAllocation(id, C, U);

        Assert.Equal([150f, 50f], f.Db.OperationRecordReceipts.OrderBy(r => r.PatientMoneyTransactionId).Select(r => r.Paid).ToList());
        Assert.True(f.Db.OperationRecords.Single().IsPaid);
        Assert.Equal(2, ((System.Collections.IList)await Records.GetPaymentsOfOperationRecord(id, C, U)).Count);
    }

    [Fact] // OPR-3
    public async Task ReceiptIsReturnedUpToWhatWasPaidAndAFullRefundCancelsTheProcedure()
    {
        var saved = await Records.Insert(Model(), C, U);
        var id = saved!.OperationRecordId!.Value;
        f.Seed(new PatientMoneyTransaction { PatientMoneyTransactionId = 1, ClinicId = C, CreatedId = U, PatientId = 1, ClinicBranchId = 1, PayCash = 200, TransactionDate = DateTime.UtcNow });
        await Records.FixPaymentAllocation(id, C, U);
        var receiptId = f.Db.OperationRecordReceipts.Single().OperationRecordReceiptId;
        var returns = f.Get<IReturnedOperationRecordReceiptService>();
        ReturnedOperationRecordReceiptViewModel Return(float money) => new()
        { OperationRecordReceiptId = receiptId, ClinicBranchId = 1, ClinicLockerId = ClinicFixture.LockerId, Money = money };

        Assert.Null(await returns.Insert(Return(250), C, U));
        Assert.NotNull(await returns.Insert(Return(50), C, U));
        Assert.Equal(150, await returns.GetMaxReturnableAmountByReceipt(receiptId, C));
        Assert.False(f.Db.OperationRecords.Single().IsPaid);

        var refund = await Records.RefundFullProcedure(new RefundFullProcedureModel
        { OperationRecordId = id, CancelProcedure = true, ClinicBranchId = 1, ClinicLockerId = ClinicFixture.LockerId, TransactionDate = DateTime.UtcNow }, C, U);
        Assert.Equal(150, refund.RefundToBalance);
        Assert.True(f.Db.OperationRecords.Single().IsReturned);
        Assert.Equal(0, await returns.GetMaxReturnableAmountByReceipt(receiptId, C));
    }

    [Fact] // OPR-4
    public async Task ReceiptPdfHoldsThePatientAndTheAmount()
    {
        var saved = await Records.Insert(Model(), C, U);
        var path = await Records.PrintOperationRecordReceipt(saved!.OperationRecordId!.Value, C, U);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var text = Text(pdf.Pages[0]);
        Assert.Contains("Mona Adel", text);
        Assert.Contains("200.00", text);
        Assert.NotNull(await Records.PrintOperationRecordLabel(saved.OperationRecordId.Value, C, U));
        Assert.NotNull(await Records.PrintOperationRecordTicket(saved.OperationRecordId.Value, C, U));
    }

    /// <summary>The page's text; strings in a Unicode (Identity-H) font are glyph ids, read back through its ToUnicode map.</summary>
    private static string Text(PdfPage page)
    {
        var fonts = page.Resources.Elements.GetDictionary("/Font")!;
        var text = new System.Text.StringBuilder();
        Dictionary<int, char>? map = null;
        foreach (var op in Operators(ContentReader.ReadContent(page)))
        {
            if (op.OpCode.Name == "Tf")
            {
                var toUnicode = fonts.Elements.GetDictionary(((CName)op.Operands[0]).Name)!.Elements.GetDictionary("/ToUnicode");
                map = toUnicode == null ? null : System.Text.RegularExpressions.Regex.Matches(
                        System.Text.Encoding.ASCII.GetString(toUnicode.Stream.UnfilteredValue), @"<([0-9A-Fa-f]{4})>\s*<[0-9A-Fa-f]{4}>\s*<([0-9A-Fa-f]{4})>")
                    .ToDictionary(m => Convert.ToInt32(m.Groups[1].Value, 16), m => (char)Convert.ToInt32(m.Groups[2].Value, 16));
            }
            foreach (var s in op.Operands.OfType<CString>())
                text.Append(map == null ? s.Value : string.Concat(s.Value.Chunk(2).Select(g => map.GetValueOrDefault(g[0] << 8 | g[1], '?')))).Append('\n');
        }
        return text.ToString();
    }

    private static IEnumerable<COperator> Operators(CObject content) => content switch
    {
        COperator op => [op],
        CSequence seq => seq.SelectMany(Operators),
        _ => [],
    };

    [Fact] // OPR-5
    public async Task ReportExportListsTheRecords()
    {
        await Records.Insert(Model(), C, U);
        var path = await Records.ExportOperationRecordReport(new OperationRecordSearchModel(), C, U, "ar");

        using var book = new XLWorkbook(path);
        Assert.Equal("Mona Adel", book.Worksheet(1).Cell(3, 13).GetString());
        Assert.Equal(200, book.Worksheet(1).Cell(3, 3).GetDouble());
    }

    [Fact] // OPR-6: the rows come from SQL Server procedures (not run here); they go to the workbook
    public void StatisticsRowsGoToTheWorkbook()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xlsx");
        OperationRecordStatisticsService.ExportReportToExcel([new() { Id = 1, Name = "Dr. Sami", Number = 3, TotalPrice = 450, TotalTransfer = 20 }], path, "ar", "ByDoctor");
        using var book = new XLWorkbook(path);
        Assert.Equal("Dr. Sami", book.Worksheet(1).Cell(3, 2).GetString());
        Assert.Equal(20, book.Worksheet(1).Cell(3, 12).GetDouble());
    }
}
