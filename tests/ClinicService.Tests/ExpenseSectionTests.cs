/*
 * Tests expenses. Each expense is paid out of a cash locker by one cash-book withdrawal that is
 * created, changed, moved and removed along with it. The tests also cover the Excel report of
 * expenses and the expense category tree. Lockers need the user to be linked to them, and category
 * filters take in subcategories.
 */
using System.Text.Json;
using ClinicModel.ExpenseSection;
using ClinicService.ExpenseSection;
using ClosedXML.Excel;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace ClinicService.Tests;

/// <summary>Expenses paid from a locker through the cash book, their Excel report, and the category tree.</summary>
public class ExpenseSectionTests : IDisposable
{
    /// <summary>
    /// Aliases for the fixture's clinic, branch, locker and user ids.
    /// </summary>
    private const int Clinic = ClinicFixture.ClinicId, Branch = ClinicFixture.BranchId, Locker = ClinicFixture.LockerId;
    private const string User = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    /// <summary>
    /// Serializes a service result to JSON so that anonymous or untyped results can be read by
    /// property name.
    /// </summary>
    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>
    /// Adds a category through the service and returns its new id. The null-forgiving operator
    /// assumes the insert succeeds.
    /// </summary>
    private async Task<int> Category(string name, int? parentId = null) =>
        (await f.Get<IExpenseCategoryService>().Insert(new ExpenseCategoryViewModel { Name = name, ParentId = parentId }, Clinic, User))!.ExpenseCategoryId;

    /// <summary>
    /// Builds an expense titled Rent in the fixture's branch. Unless another locker is given, it is
    /// paid from the fixture's locker.
    /// </summary>
    private ExpenseViewModel Rent(float money, int? categoryId = null, int locker = Locker) =>
        new() { Title = "Rent", Money = money, ExpenseCategoryId = categoryId, ClinicBranchId = Branch, ClinicLockerId = locker };

    [Fact]
    public async Task ExpenseWithdrawsFromTheLockerFollowsItsEditsAndGivesItBackOnDelete()
    {
        var expenses = f.Get<IExpenseService>();

        var added = (await expenses.Insert(Rent(150), Clinic, User))!;
        // One expense produces exactly one cash-book row: 0 in, 150 out, of type Expense, and the
        // expense stores that row's id.
        var cash = f.Db.ClinicMoneyTransactions.Single();
        Assert.Equal((0f, 150f, ClinicMoneyTransactionTypeEnum.Expense, cash.ClinicMoneyTransactionId), (cash.In, cash.Out, cash.TransactionTypeId, added.ClinicMoneyTransactionId));
        // Without HideExpensesTransations the date is the branch's local now, whatever the caller sent.
        Assert.InRange(cash.TransactionDate, DateTime.UtcNow.AddHours(2).AddMinutes(-1), DateTime.UtcNow.AddHours(2));

        added.Money = 200;
        Assert.Equal(200, (await expenses.Edit(added, Clinic, User))!.Money);
        // Editing the amount to 200 rewrites the Out of the existing cash row instead of adding a
        // second row.
        Assert.Equal(200, f.Db.ClinicMoneyTransactions.Single().Out);
        // Moved to another branch's locker, the same withdrawal follows it.
        f.Seed(new ClinicBranch { ClinicBranchId = 2, ClinicId = Clinic, UtcOffset = "02:00" }, new ClinicLocker { ClinicLockerId = 2, ClinicId = Clinic, ClinicBranchId = 2 },
            new ClinicUserClinicBranch { ClinicUserId = User, ClinicBranchId = 2 }, new ClinicUserClinicLocker { ClinicUserId = User, ClinicLockerId = 2 });
        // Branch 2 and locker 2 are seeded above with the user linked to both, so the move is
        // allowed.
        added.ClinicBranchId = 2;
        added.ClinicLockerId = 2;
        Assert.NotNull(await expenses.Edit(added, Clinic, User));
        var moved = f.Db.ClinicMoneyTransactions.Single();
        Assert.Equal((2, 2, 200f), (moved.ClinicBranchId, moved.ClinicLockerId, moved.Out));
        // Searching by the title prefix "Re" finds the one expense.
        var found = await expenses.Search(new ExpenseSearchModel { Title = "Re", Take = 10 }, Clinic, User);
        Assert.Equal(1, found.Total);
        Assert.Equal(200, (await expenses.GetById(added.ExpenseId!.Value, Clinic, User))!.Money);

        Assert.True(await expenses.Delete(added.ExpenseId.Value, Clinic, User));
        Assert.Empty(f.Db.Expenses);
        // Deleting the expense also removes its cash-book row, so the money goes back to the
        // locker.
        Assert.Empty(f.Db.ClinicMoneyTransactions);
        // With no expenses left, GetAll throws a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => expenses.GetAll(Clinic, User));
    }

    [Fact]
    public async Task ExpenseFromALockerTheUserIsNotLinkedToIsRefusedAndLeavesNoCashBookEntry()
    {
        f.Seed(new ClinicLocker { ClinicLockerId = 2, ClinicId = Clinic, ClinicBranchId = Branch });

        // Locker 2 is in the fixture's branch, but the user is not linked to it, so the insert is
        // refused with null and no cash is withdrawn.
        Assert.Null(await f.Get<IExpenseService>().Insert(Rent(150, locker: 2), Clinic, User));
        Assert.Empty(f.Db.ClinicMoneyTransactions);
        // Searching with that locker as a filter returns null instead of an empty result.
        Assert.Null(await f.Get<IExpenseService>().Search(new ExpenseSearchModel { ClinicLockerList = [2], Take = 10 }, Clinic, User));
    }

    [Fact]
    public async Task ExpenseReportWorkbookHoldsTheRows()
    {
        var expenses = f.Get<IExpenseService>();
        await expenses.Insert(Rent(150, await Category("Rent")), Clinic, User);

        var path = await expenses.ExportExpenseReport(new ExpenseSearchModel(), Clinic, User, "en");

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        // The expense is written on row 3, with its title in column 2, the amount in column 4 and
        // the category name in column 6.
        Assert.Equal(("Rent", 150.0, "Rent"), (sheet.Cell(3, 2).GetString(), sheet.Cell(3, 4).GetDouble(), sheet.Cell(3, 6).GetString()));
        // Row 4 is empty, so only the one expense was written.
        Assert.True(sheet.Cell(4, 2).IsEmpty());
    }

    [Fact]
    public async Task CategoryTreeExpandsToSubCategoriesAndRefusesACycle()
    {
        var categories = f.Get<IExpenseCategoryService>();
        var root = await Category("Building");
        var child = await Category("Rent", root);
        var grandChild = await Category("Office", child);
        await f.Get<IExpenseService>().Insert(Rent(150, grandChild), Clinic, User);

        // Expanding the root gives its descendants only (child, then grandchild), without the root
        // itself.
        Assert.Equal([child, grandChild], await categories.GetAllChildren([root]));
        // Making the root a child of its grandchild, or of itself, would form a loop, and both
        // edits are refused with null.
        Assert.Null(await categories.Edit(new ExpenseCategoryViewModel { ExpenseCategoryId = root, Code = 1, Name = "Building", ParentId = grandChild }, Clinic, User));
        Assert.Null(await categories.Edit(new ExpenseCategoryViewModel { ExpenseCategoryId = root, Code = 1, Name = "Building", ParentId = root }, Clinic, User));
        // Moving the grandchild under the root is accepted, and the tree keeps its three
        // categories.
        Assert.Equal("Office", (await categories.Edit(new ExpenseCategoryViewModel { ExpenseCategoryId = grandChild, Code = 3, Name = "Office", ParentId = root }, Clinic, User))!.Name);
        Assert.Equal(3, (await categories.GetAll(Clinic, User)).Count);

        var found = await f.Get<IExpenseService>().Search(new ExpenseSearchModel { ExpenseCategoryList = [root], Take = 10 }, Clinic, User);
        // Filtering on the root finds the expense in the moved category. Its name is shown as the
        // path from the root joined with " . ".
        Assert.Equal("Building . Office", Json(found.Data)[0].GetProperty("ExpenseCategoryName").GetString());
        // After the move the child has neither subcategories nor expenses, and it can be deleted.
        Assert.True(await categories.Delete(child, Clinic, User));
    }
}
