/*
 * Tests the clinic section services on a fresh ClinicFixture per test. They cover the clinic
 * profile and its configs, and the user's branch, room, locker and stock pickers. They also cover
 * bank accounts, the cash book of money transactions with its summaries, locker-to-locker
 * transfers, and the profit and loss report with its drill-down, saved category choice and Excel
 * export. xUnit makes a new instance for each test, so each test has its own in-memory database,
 * disposed in Dispose. Entry builds raw transactions to seed directly, and Show turns grouped
 * anonymous rows into one comparable string.
 */
using ClinicModel.ClinicSection;
using ClinicService.ClinicSection;
using ClosedXML.Excel;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.ExpenseSection;

namespace ClinicService.Tests;

/// <summary>Clinic, pickers, bank accounts, cash book, transfers and profit and loss.</summary>
public class ClinicSectionTests : IDisposable
{
    private const int Clinic = ClinicFixture.ClinicId, Branch = ClinicFixture.BranchId, Locker = ClinicFixture.LockerId;
    private const string User = ClinicFixture.UserId;
    /// <summary>
    /// Day is at 09:00, so Day.AddHours(8) is 17:00 on the same date and lands in the same day
    /// group.
    /// </summary>
    private static readonly DateTime Day = new(2026, 3, 10, 9, 0, 0);
    /// <summary>
    /// Created by the field initializer, so each test instance starts from its own seeded clinic.
    /// </summary>
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    private ClinicMoneyTransaction Entry(float @in, float @out, DateTime date, ClinicMoneyTransactionTypeEnum type = ClinicMoneyTransactionTypeEnum.User, int locker = Locker, int clinic = Clinic) =>
        new() { ClinicId = clinic, In = @in, Out = @out, TransactionDate = date, TransactionTypeId = type, ClinicBranchId = Branch, ClinicLockerId = locker };

    [Fact]
    public async Task ClinicProfileCarriesItsGroupNameAndConfigRows()
    {
        // Clinic 2 has no group and no config rows; the one General config belongs to clinic 1.
        f.Seed(new Clinic { ClinicId = 2, Name = "Other" }, new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.General, ConfigJson = "{}" });
        var clinic = f.Db.Clinics.Single(c => c.ClinicId == Clinic);
        clinic.Name = "Main";
        // The group is created through the navigation property, so the save inserts it and links
        // it to clinic 1.
        clinic.ClinicGroup = new ClinicGroup { Name = "Group A" };
        f.Db.SaveChanges();
        var service = f.Get<IClinicService>();

        var vm = await service.GetById(Clinic);

        Assert.Equal(("Main", "Group A"), (vm.Name, vm.ClinicGroup));
        // Id 3 does not exist, so the profile is null. Clinic 2 exists but has no group, so only
        // its ClinicGroup is null.
        Assert.Null((await service.GetById(3)));
        Assert.Null((await service.GetById(2)).ClinicGroup);
        Assert.Single((System.Collections.IList)await service.GetConfig(Clinic));
        Assert.Empty((System.Collections.IList)await service.GetConfig(2));
    }

    [Fact]
    public async Task PickersListOnlyTheUsersLiveLinksInTheClinic()
    {
        // Branch 2 and locker 2 belong to clinic 2. Linking the user to them must not add to
        // clinic 1's pickers, which still list one item each.
        f.Seed(new ClinicBranch { ClinicBranchId = 2, ClinicId = 2 }, new ClinicLocker { ClinicLockerId = 2, ClinicId = 2, ClinicBranchId = 2 });
        f.Seed(new ClinicUserClinicBranch { ClinicUserId = User, ClinicBranchId = 2 }, new ClinicUserClinicLocker { ClinicUserId = User, ClinicLockerId = 2 });

        Assert.Single((System.Collections.IList)await f.Get<IClinicBranchService>().GetUserBranches(Clinic, User));
        Assert.Single((System.Collections.IList)await f.Get<IClinicRoomService>().GetUserRooms(Clinic, User));
        Assert.Single((System.Collections.IList)await f.Get<IClinicLockerService>().GetUserLockers(Clinic, User));
        Assert.Single((System.Collections.IList)await f.Get<IClinicStockService>().GetUserStocks(Clinic, User));
        // An unknown user gets null rather than an empty list.
        Assert.Null(await f.Get<IClinicBranchService>().GetUserBranches(Clinic, "user-2"));
        // The link is soft-deleted through IsDeleted, and that alone drops the locker from the
        // picker.
        f.Db.ClinicUserClinicLockers.First(l => l.ClinicLockerId == Locker).IsDeleted = true;
        f.Db.SaveChanges();
        Assert.Empty((System.Collections.IList)await f.Get<IClinicLockerService>().GetUserLockers(Clinic, User));
    }

    [Fact]
    public async Task BankAccountsAreNumberedPerClinicAndKeptInTheirClinic()
    {
        // Clinic 2 already has code 7, yet clinic 1's first account below gets code 1, so codes
        // count per clinic.
        f.Seed(new ClinicBank { ClinicId = 2, Code = 7, BankName = "Elsewhere", CreatedId = "user-9" });
        var banks = f.Get<IClinicBankService>();

        var first = await banks.Insert(new ClinicBankViewModel { BankName = "National" }, Clinic, User);
        var second = await banks.Insert(new ClinicBankViewModel { BankName = "Misr" }, Clinic, User);
        var created = f.Db.ClinicBanks.Single(b => b.ClinicBankId == first.ClinicBankId).CreatedDate;
        // The edit sends code 50 as another user. The result keeps code 1, and the stored row
        // keeps its creator and created date while ModifiedId becomes user-3.
        var edited = await banks.Edit(new ClinicBankViewModel { ClinicBankId = first.ClinicBankId, Code = 50, BankName = "National 2" }, Clinic, "user-3");
        var otherClinics = f.Db.ClinicBanks.Single(b => b.ClinicId == 2).ClinicBankId;

        Assert.Equal((1, 2), (first.Code!.Value, second.Code!.Value));
        Assert.Equal(("National 2", 1), (edited.BankName, edited.Code!.Value));
        var stored = f.Db.ClinicBanks.Single(b => b.ClinicBankId == first.ClinicBankId);
        Assert.Equal((Clinic, User, created, "user-3"), (stored.ClinicId, stored.CreatedId, stored.CreatedDate, stored.ModifiedId));
        Assert.Equal(2, (await banks.GetAll(Clinic, User)).Count);
        // Clinic 2's account is not found, edited or deleted through clinic 1, and GetAll for
        // clinic 1 lists only its own two.
        Assert.Null(await banks.GetById(otherClinics, Clinic, User));
        Assert.Null(await banks.Edit(new ClinicBankViewModel { ClinicBankId = otherClinics, Code = 7, BankName = "x" }, Clinic, User));
        Assert.False(await banks.Delete(otherClinics, Clinic, User));
        Assert.True(await banks.Delete(second.ClinicBankId, Clinic, User));
    }

    [Fact]
    public async Task CashBookRecordsEditsDeletesAndSearchesEntries()
    {
        var book = f.Get<IClinicMoneyTransactionService>();

        var manual = await book.Insert(new ClinicMoneyTransactionViewModel { In = 100, TransactionDate = Day, ClinicBranchId = Branch, ClinicLockerId = Locker }, Clinic, User);
        // The positional overload posts an entry from another part, here an Expense out of 40. It
        // shares the code sequence with manual entries, so it gets code 2.
        var posted = await book.Insert(0, 40, Day, Locker, Branch, Clinic, User, ClinicMoneyTransactionTypeEnum.Expense);
        await book.Edit(new ClinicMoneyTransactionViewModel { ClinicMoneyTransactionId = manual.ClinicMoneyTransactionId, Code = manual.Code, In = 120, TransactionDate = Day, ClinicBranchId = Branch, ClinicLockerId = Locker }, Clinic, User);
        var page = await book.Search(new ClinicMoneyTransactionSearchModel { Take = 10 }, Clinic, User);
        var secondPage = await book.Search(new ClinicMoneyTransactionSearchModel { Skip = 1, Take = 1 }, Clinic, User);

        Assert.Equal((1, 2), (manual.Code!.Value, posted.Code));
        Assert.Equal(2, page.Total);
        Assert.Single((System.Collections.IList)secondPage.Data!);
        Assert.Equal(120, f.Db.ClinicMoneyTransactions.Single(t => t.ClinicMoneyTransactionId == manual.ClinicMoneyTransactionId).In);
        // A posted Expense entry cannot be deleted as a manual one. Remove deletes it only when
        // the given type matches, returning 0 for Patient and 1 for Expense.
        Assert.False(await book.Delete(posted.ClinicMoneyTransactionId, Clinic, User));
        Assert.Equal(0, await book.Remove(Clinic, posted.ClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.Patient));
        Assert.Equal(1, await book.Remove(Clinic, posted.ClinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum.Expense));
        Assert.True(await book.Delete(manual.ClinicMoneyTransactionId, Clinic, User));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
    }

    [Fact]
    public async Task CashBookRefusesBranchesAndLockersNotLinkedToTheUser()
    {
        // Locker 2 is in clinic 1 and branch 1 but not linked to the user.
        f.Seed(new ClinicLocker { ClinicLockerId = 2, ClinicId = Clinic, ClinicBranchId = Branch });
        var book = f.Get<IClinicMoneyTransactionService>();

        // Inserting to that locker, or to branch 2, which the user is not linked to, throws.
        // Searching with that locker as the filter returns null.
        await Assert.ThrowsAnyAsync<Exception>(() => book.Insert(new ClinicMoneyTransactionViewModel { In = 1, ClinicBranchId = Branch, ClinicLockerId = 2 }, Clinic, User));
        await Assert.ThrowsAnyAsync<Exception>(() => book.Insert(new ClinicMoneyTransactionViewModel { In = 1, ClinicBranchId = 2, ClinicLockerId = Locker }, Clinic, User));
        Assert.Null(await book.Search(new ClinicMoneyTransactionSearchModel { Take = 10, ClinicLockerList = [2] }, Clinic, User));
    }

    [Fact]
    public async Task SummariesGroupByDayAndMonthAndBalancePerLocker()
    {
        f.Seed(new ClinicLocker { ClinicLockerId = 2, ClinicId = Clinic, ClinicBranchId = Branch });
        f.Seed(new ClinicUserClinicLocker { ClinicUserId = User, ClinicLockerId = 2 });
        // Clinic 1 has 100 and 50 in on 10 March, 30 out on 11 March, 20 in on locker 2 in April
        // and an Expense of 10 out in April on locker 1. Clinic 2's 5 in appears in no result
        // below.
        f.Seed(Entry(100, 0, Day), Entry(50, 0, Day.AddHours(8)), Entry(0, 30, Day.AddDays(1)), Entry(20, 0, Day.AddMonths(1), locker: 2),
            Entry(5, 0, Day.AddMonths(1), locker: 2, clinic: 2), Entry(0, 10, Day.AddMonths(1), ClinicMoneyTransactionTypeEnum.Expense));
        var book = f.Get<IClinicMoneyTransactionService>();
        var march = new ClinicMoneyTransactionSearchModel { Take = 10, DateFrom = new DateTime(2026, 3, 1), DateTo = new DateTime(2026, 3, 31) };

        var byDay = await book.GenerateSummeryReport(march, Clinic, User);
        var byMonth = await book.GenerateSummeryAsync(new() { Take = 10 }, Clinic, User);
        var byLocker = await book.GenerateSummeryWithLockerReport(new() { Take = 10 }, Clinic, User);
        var stats = (await book.Statistics(new ClinicMoneyTransactionSearchModel { ClinicLockerList = [Locker], DateFrom = Day, DateTo = Day }, Clinic, User))!;

        // Limited to March and newest first: the 11th has 0 in and 30 out, and the 10th has 100
        // plus 50 = 150 in.
        Assert.Equal("[{ Day = 11, Year = 2026, Month = 3, In = 0, Out = 30 }, { Day = 10, Year = 2026, Month = 3, In = 150, Out = 0 }]", Show(byDay.Data));
        // April is 20 in and 10 out; March is 150 in and 30 out.
        Assert.Equal("[{ Year = 2026, Month = 4, In = 20, Out = 10 }, { Year = 2026, Month = 3, In = 150, Out = 30 }]", Show(byMonth.Data));
        // Locker 1 is 150 in and 30 plus 10 = 40 out, and locker 2 is 20 in. ClinicLocker prints
        // empty because the navigation is null.
        Assert.Equal("[{ ClinicLockerId = 1, In = 150, Out = 40, ClinicLocker =  }, { ClinicLockerId = 2, In = 20, Out = 0, ClinicLocker =  }]", Show(byLocker.Data));
        // In and Out cover locker 1 on Day and include the 17:00 entry, so the range takes the
        // whole date. totalIn 170 = 150 + 20 and totalOut 40 = 30 + 10 span all of clinic 1's
        // entries.
        Assert.Equal("{ In = 150, Out = 0, totalIn = 170, totalOut = 40 }", stats.ToString());
    }

    [Fact]
    public async Task TransferMovesMoneyBetweenLockersAsTwoLinkedEntries()
    {
        f.Seed(new ClinicLocker { ClinicLockerId = 2, ClinicId = Clinic, ClinicBranchId = Branch });
        var transfers = f.Get<IClinicMoneyTransferService>();
        var model = new ClinicMoneyTransferViewModel { ClinicBranchId = Branch, ClinicLockerFrom = Locker, ClinicLockerTo = 2, Amount = 75, TransactionDate = Day };

        Assert.True(await transfers.Insert(model, Clinic, User));
        var from = f.Db.ClinicMoneyTransactions.Single(t => t.ClinicLockerId == Locker);
        var to = f.Db.ClinicMoneyTransactions.Single(t => t.ClinicLockerId == 2);
        // The transfer makes an Out of 75 on locker 1 and an In of 75 on locker 2, and each
        // entry's RelatedClinicMoneyTransactionId holds the other's id.
        Assert.Equal((75f, 75f, to.ClinicMoneyTransactionId, from.ClinicMoneyTransactionId), (from.Out, to.In, from.RelatedClinicMoneyTransactionId, to.RelatedClinicMoneyTransactionId));
        // An edit names both entries by id.
        model.ClinicMoneyTransactionFromId = from.ClinicMoneyTransactionId;
        model.ClinicMoneyTransactionToId = to.ClinicMoneyTransactionId;
        model.Amount = 60;
        // Clinic 2 gets null for both the edit and the delete.
        Assert.Null(await transfers.Edit(model, 2, User)); // another clinic's user
        Assert.Null(await transfers.Delete(from.ClinicMoneyTransactionId, 2, User));
        Assert.True(await transfers.Edit(model, Clinic, User));
        // The In total is 60, not 135, so the edit changed the entries in place instead of adding
        // new ones.
        Assert.Equal(60, f.Db.ClinicMoneyTransactions.Sum(t => t.In));
        // A transfer from a locker to itself is refused with null.
        Assert.Null(await transfers.Insert(new ClinicMoneyTransferViewModel { ClinicLockerFrom = 2, ClinicLockerTo = 2, Amount = 5 }, Clinic, User));

        // Deleting through the from entry removes both entries.
        Assert.True(await transfers.Delete(from.ClinicMoneyTransactionId, Clinic, User));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
    }

    [Fact]
    public async Task ProfitAndLossTotalsDrillsDownKeepsTheCategoryChoiceAndExports()
    {
        // The Rent expense of 150 carries a category whose id is saved as the report's category
        // choice below.
        f.Seed(new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.General, ConfigJson = "{}" },
            new Expense { ClinicId = Clinic, CreatedId = User, ClinicBranchId = Branch, ClinicLockerId = Locker, TransactionDate = Day, Money = 150, Title = "Rent", ExpenseCategory = new ExpenseCategory { ClinicId = Clinic, Code = 1, Name = "Rent" } });
        // Patient money 1000 and the user entry 30 are revenue. The 100 doctor expense and the 50
        // returned receipt are out. The April 999 falls outside the March range.
        f.Seed(Entry(1000, 0, Day, ClinicMoneyTransactionTypeEnum.Patient), Entry(0, 100, Day, ClinicMoneyTransactionTypeEnum.DoctorExpense),
            Entry(0, 50, Day, ClinicMoneyTransactionTypeEnum.ReturnedOperationRecordReceipt), Entry(30, 0, Day), Entry(999, 0, Day.AddMonths(1), ClinicMoneyTransactionTypeEnum.Patient));
        var categoryId = f.Db.Set<ExpenseCategory>().Single().ExpenseCategoryId;
        var report = f.Get<IProfitLossReportService>();
        var march = new ProfitLossReportSearchModel { DateFrom = new DateTime(2026, 3, 1), DateTo = new DateTime(2026, 3, 31), Take = 10 };

        // SaveExpenseCategoryList stores the chosen category list, which
        // GetExpenseCategorySettings reads back below.
        var result = (await report.Report(new ProfitLossReportSearchModel { DateFrom = march.DateFrom, DateTo = march.DateTo, ExpenseCategoryList = [categoryId], SaveExpenseCategoryList = true }, Clinic, User))!;
        var detail = await report.Detail(new ProfitLossReportSearchModel { DateFrom = march.DateFrom, DateTo = march.DateTo, LineItem = ProfitLossLineItemEnum.PATIENT_MONEY, Take = 10 }, Clinic, User);
        var path = await report.ExportExcel(march, Clinic, User, "en");
        // The 40 Tea expense has no category and is seeded after the report and export, so it does
        // not change their totals.
        f.Seed(new Expense { ClinicId = Clinic, CreatedId = User, ClinicBranchId = Branch, ClinicLockerId = Locker, TransactionDate = Day, Money = 40, Title = "Tea" });
        var expenses = new ProfitLossReportSearchModel { DateFrom = march.DateFrom, DateTo = march.DateTo, LineItem = ProfitLossLineItemEnum.EXPENSES, Take = 10 };
        // With ExpenseCategoryList unset, the detail lists only the 150 Rent row from the saved
        // category. With an empty list it lists only the 40 uncategorised Tea row.
        Assert.Equal(150f, Assert.Single((IEnumerable<ProfitLossDetailRowModel>)(await report.Detail(expenses, Clinic, User))!.Data!).Amount);
        expenses.ExpenseCategoryList = [];
        Assert.Equal(40f, Assert.Single((IEnumerable<ProfitLossDetailRowModel>)(await report.Detail(expenses, Clinic, User))!.Data!).Amount);

        var p = result.Primary;
        // Revenue 1030 = 1000 + 30, net revenue 980 = 1030 - 50, and net profit 730 = 980 - 150
        // expenses - 100 doctor payments.
        Assert.Equal((1030f, 50f, 980f, 150f, 100f, 730f), (p.TotalRevenue, p.TotalReturns, p.NetRevenue, p.TotalExpenses, p.DoctorPayments, p.NetProfit));
        Assert.Equal(1000f, Assert.Single((IEnumerable<ProfitLossDetailRowModel>)detail!.Data!).Amount);
        Assert.Equal([categoryId], await report.GetExpenseCategorySettings(Clinic));
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // The last "Net Profit" label in column 1 gives the row, and its value in column 2 must
        // match the report's 730.
        var netProfitRow = sheet.Column(1).CellsUsed().Last(c => c.GetString() == "Net Profit").Address.RowNumber;
        Assert.Equal(730, sheet.Cell(netProfitRow, 2).GetDouble());
    }

    /// <summary>
    /// Each row is an anonymous object whose ToString prints "{ Name = value }". A null member
    /// prints as nothing, so the rows can be compared as one bracketed string.
    /// </summary>
    private static string Show(object? data) => "[" + string.Join(", ", ((System.Collections.IEnumerable)data!).Cast<object>()) + "]";
}
