/*
 * Tests the supplier section against a fresh ClinicFixture database, creating one fixture per test
 * and disposing it afterwards. Each test seeds rows with the Supplier and Movement helpers,
 * resolves a service from the fixture, and then checks both the returned values and the rows left
 * in f.Db. The tests cover company CRUD, a supplier payment mirrored into the cash book, rejected
 * payments, and the balances summary with its Excel export.
 */
using System.Text.Json;
using ClinicModel.SupplierSection;
using ClinicService.SupplierSection;
using ClinicService.SupplierSection.Helper;
using ClosedXML.Excel;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.SupplierSection;

namespace ClinicService.Tests;

/// <summary>Supplier companies, supplier payments through the cash book, and the balances summary.</summary>
public class SupplierSectionTests : IDisposable
{
    private const int Clinic = ClinicFixture.ClinicId, Branch = ClinicFixture.BranchId, Locker = ClinicFixture.LockerId;
    private const string User = ClinicFixture.UserId;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own fixture and
    /// database, and Dispose tears it down afterwards.
    /// </summary>
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    /// <summary>
    /// Results whose shape is only known at runtime are serialized so the tests can read properties
    /// by name.
    /// </summary>
    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    private static Supplier Supplier(int id, string name) => new() { SupplierId = id, ClinicId = Clinic, Code = id, Name = name };

    /// <summary>
    /// The fixed date keeps seeded rows stable for date-based filters.
    /// </summary>
    private static SupplierMoneyTransaction Movement(int supplierId, float @in, float @out) =>
        new() { ClinicId = Clinic, SupplierId = supplierId, In = @in, Out = @out, ClinicBranchId = Branch, TransactionDate = new DateTime(2026, 3, 10) };

    [Fact]
    public async Task SupplierCompanyIsAddedListedEditedAndDeleted()
    {
        var companies = f.Get<ISupplierCompanyService>();

        var added = (await companies.Insert(new SupplierCompanyViewModel { Name = "Pharma" }, Clinic, User))!;
        added.Name = "Pharma Co";
        Assert.Equal("Pharma Co", (await companies.Edit(added, Clinic, User))!.Name);
        Assert.Equal("Pharma Co", Assert.Single(await companies.GetAll(Clinic, User)).Name);

        Assert.True(await companies.Delete(added.SupplierCompanyId!.Value, Clinic, User));
        Assert.Empty(f.Db.SupplierCompanies);
    }

    [Fact]
    public async Task SupplierPaymentWithdrawsFromTheLockerIsSearchedTotalledAndGivesItBackOnDelete()
    {
        // Seeded movements are 500 in and 50 out; with the payment inserted below, the supplier
        // has three rows.
        f.Seed(Supplier(1, "Acme"), Movement(1, 500, 0), Movement(1, 0, 50));
        var payments = f.Get<ISupplierMoneyTransactionService>();

        var paid = (await payments.Insert(new SupplierMoneyTransactionViewModel { SupplierId = 1, Out = 200, ClinicBranchId = Branch, ClinicLockerId = Locker }, Clinic, User))!;
        var cash = f.Db.ClinicMoneyTransactions.Single();
        // The payment writes exactly one cash-book row as an outflow of 200, and the payment
        // stores that row's id.
        Assert.Equal((0f, 200f, ClinicMoneyTransactionTypeEnum.SupplierMoneyTransaction, cash.ClinicMoneyTransactionId), (cash.In, cash.Out, cash.TransactionTypeId, paid.ClinicMoneyTransactionId));

        paid.Out = 250;
        Assert.Equal(250, (await payments.Edit(paid, Clinic, User))!.Out);
        Assert.Equal(250, f.Db.ClinicMoneyTransactions.Single().Out);
        var search = new SupplierMoneyTransactionsSearchModel { SupplierId = 1, Skip = 1, Take = 1 };
        var page = await payments.Search(search, Clinic, User);
        // Total counts all three rows of supplier 1, while Skip 1 and Take 1 return a single row.
        Assert.Equal((3, 1), (page.Total, Json(page.Data).GetArrayLength()));
        var totals = Json(await payments.Statistics(new SupplierMoneyTransactionsSearchModel { SupplierId = 1 }, Clinic, User));
        // TotalIn is the seeded 500, and SupplierTotalOut is 50 + 250 = 300 after the edit.
        Assert.Equal((500f, 300f), (totals.GetProperty("TotalIn").GetSingle(), totals.GetProperty("SupplierTotalOut").GetSingle()));
        // Editing with no locker deletes the linked cash row and clears the link on the payment.
        paid.ClinicLockerId = null;
        Assert.NotNull(await payments.Edit(paid, Clinic, User));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
        Assert.Null(f.Db.SupplierMoneyTransactions.Single(t => t.SupplierMoneyTransactionId == paid.SupplierMoneyTransactionId).ClinicMoneyTransactionId);

        Assert.True(await payments.Delete(paid.SupplierMoneyTransactionId!.Value, Clinic, User));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
    }

    [Fact]
    public async Task SupplierPaymentOutNeedsALockerTheUserIsLinkedTo()
    {
        f.Seed(Supplier(1, "Acme"));
        var payments = f.Get<ISupplierMoneyTransactionService>();

        // Without a locker, an outgoing payment is refused and the insert returns null.
        Assert.Null(await payments.Insert(new SupplierMoneyTransactionViewModel { SupplierId = 1, Out = 200, ClinicBranchId = Branch }, Clinic, User));
        Assert.Null(await payments.Insert(new SupplierMoneyTransactionViewModel { SupplierId = 1, Out = 200, ClinicBranchId = Branch, ClinicLockerId = 2 }, Clinic, User));
        // Neither refusal leaves a supplier row or a cash row behind.
        Assert.Empty(f.Db.SupplierMoneyTransactions);
        Assert.Empty(f.Db.ClinicMoneyTransactions);
    }

    [Fact]
    public async Task BalancesSummaryCountsUncollectedChequesFiltersByTypeAndExports()
    {
        // Supplier 1 has 500 in, 200 out, and an uncollected cheque of 400; the collected 900
        // cheque should not affect its balance.
        f.Seed(Supplier(1, "Owed"), Supplier(2, "Ahead"), Movement(1, 500, 200), Movement(2, 100, 0),
            new SupplierBankCheck { ClinicId = Clinic, SupplierId = 1, ClinicBranchId = Branch, Value = 400 },
            new SupplierBankCheck { ClinicId = Clinic, SupplierId = 1, ClinicBranchId = Branch, Value = 900, IsCollected = true });
        var statistics = f.Get<ISuppliersStatisticsHelper>();

        var owed = Json(await statistics.AllSuppliersStatistics(new SupplierSummarySearchModel { SupplierId = 1 }, Clinic));
        // The expected balance is 500 − 200 − 400 = −100, so the collected cheque is excluded.
        Assert.Equal(-100f, owed.GetProperty("Balance").GetSingle());
        var overDue = Json((await statistics.AllSuppliersStatistics(new SupplierSummarySearchModel { Type = SupplierSummaryTypeEnum.OverDue, Take = 10 }, Clinic) as HealthyPlusCore.Models.SearchResponseViewModel)!.Data);
        // Only the supplier with a negative balance passes the OverDue filter; "Ahead" has 100 in,
        // so its balance is 100.
        Assert.Equal("Owed", Assert.Single(overDue.EnumerateArray()).GetProperty("Name").GetString());

        var path = await statistics.ExportSuppliersStatisticsReport(new SupplierSummarySearchModel(), Clinic, User, "ar");
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // In the exported sheet, column 2 holds the supplier name and column 9 holds the balance,
        // with the two suppliers on rows 3 and 4.
        Assert.Equal(("Owed", -100.0, "Ahead", 100.0), (sheet.Cell(3, 2).GetString(), sheet.Cell(3, 9).GetDouble(), sheet.Cell(4, 2).GetString(), sheet.Cell(4, 9).GetDouble()));
    }
}
