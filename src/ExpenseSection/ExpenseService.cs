/*
 * Records clinic expenses, each linked to a withdrawal row in the clinic money-transaction ledger.
 * Insert, edit and delete each run inside one database transaction, which is rolled back on any
 * exception. Before writing, the user's access to the chosen branch and locker is checked, and the
 * transaction date is set on the server unless the user holds a specific finance permission.
 * Search and the Excel export share one filter builder. It fills in the user's branches and
 * lockers when none are given, applies business-day date bounds and widens the chosen categories
 * to all their descendants. Errors are logged and returned as null or false.
 */
using ClinicModel.ExpenseSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.ExpenseSection;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using AutoMapper;
using HealthyPlusCommonHelper;
using Chronicle.Services;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using Microsoft.AspNetCore.Http; 
using ClosedXML.Excel;

namespace ClinicService.ExpenseSection;

public class ExpenseService(HealthyPlusContext db,IExternalApiLoggingService externalLogService, IMapper mapper, IClinicMoneyTransactionService clinicMoneyTransactionService, IClinicUserService clinicUserSer, IExpenseCategoryService expenseCategoryService, IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor, IFileHelper fileHelper) : BaseBusinessService<Expense, ExpenseViewModel> (db ,externalLogService, mapper,errorLogger,httpContextAccessor), IExpenseService
{

    private readonly IClinicMoneyTransactionService _clinicMoneyTransactionService = clinicMoneyTransactionService;
    private readonly IClinicUserService _clinicUserService = clinicUserSer;
    private readonly IExpenseCategoryService _expenseCategoryService = expenseCategoryService;
    private readonly IFileHelper _fileHelper = fileHelper;
    /// <summary>
    /// Always throws, so the unfiltered base listing cannot be used; expenses are listed only
    /// through Search, which is paged and limited to the user's branches and lockers.
    /// </summary>
    public override Task<List<ExpenseViewModel>> GetAll(int clinicId, string clinicUserId)
    {
        throw new Exception("you're not allowed to call this function");
    }
    public override async Task<ExpenseViewModel?> Insert(ExpenseViewModel model, int clinicId, string clinicUserId)
    {
        // Begun before the try so that the catch can roll it back: the ledger insert and the
        // expense insert succeed or fail together for writes made through this context.
        var transaction = db.Database.BeginTransaction();
        try
        {
            await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
            await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);

            // A user without this permission cannot choose the date. It is replaced with the
            // current UTC time shifted by the branch's offset.
            if (!(await _clinicUserService.CheckPermission(clinicUserId, clinicId
            , PartTypeEnum.Finance, PermissionTypeEnum.HideExpensesTransations)))
            {
                string offset1 = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                // The stored offset must parse as a TimeSpan; "02:00:00" gives UtcNow + 2h. A bad
                // value throws, which rolls back and returns null.
                if (!TimeSpan.TryParse(offset1, out var utcOffset))
                    throw new Exception($"Invalid UTC offset format: {offset1}. Please check the stored value.");
                
                model.TransactionDate = DateTime.UtcNow.Add(utcOffset);
            }
            // A withdrawal with 0 in and Money out, matching the In/Out values that Edit sets on
            // an existing row.
            var clinicTransaction = await _clinicMoneyTransactionService.Insert(0, model.Money, model.TransactionDate
                    , model.ClinicLockerId, model.ClinicBranchId, clinicId, clinicUserId,
                    ClinicMoneyTransactionTypeEnum.Expense);
            // Set before base.Insert so that the saved expense points at the withdrawal just
            // created.
            model.ClinicMoneyTransactionId = clinicTransaction.ClinicMoneyTransactionId;

            var result = await base.Insert(model, clinicId, clinicUserId);
            // Committed only after both the withdrawal and the expense were written.
            await transaction.CommitAsync();
            return result;
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            await LogError(ex, model);
            return null;
        }
        finally
        {
            transaction?.Dispose();
        }
    }
    public override async Task<ExpenseViewModel?> Edit(ExpenseViewModel model, int clinicId, string clinicUserId)
    {
        // A null id returns null before any transaction is started.
        if (model.ExpenseId == null) return null;
        var transaction = db.Database.BeginTransaction();
        try
        {
            await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);
            await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);
            // Loads the stored expense for this clinic; its date and ledger id are used below.
            var data = await GetById(model.ExpenseId.Value, clinicId);
            // Returns without commit, and the finally block disposes the open transaction.
            if (data == null) return null;
            if (!(await _clinicUserService.CheckPermission(clinicUserId, clinicId
                , PartTypeEnum.Finance, PermissionTypeEnum.HideExpensesTransations)))
            {
                // Without the permission, the stored date is kept, so an edit cannot move the
                // expense in time.
                model.TransactionDate = data.TransactionDate;
            }
            // The withdrawal is matched by clinic, the stored id and type. If none matches, a new
            // withdrawal is created below.
            var clinicTransaction = await db.ClinicMoneyTransactions
                .FirstOrDefaultAsync(a => a.ClinicId == clinicId
                    && a.ClinicMoneyTransactionId == data.ClinicMoneyTransactionId
                    && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Expense);
            // Updates the existing withdrawal in place, moving it to the new branch and locker and
            // setting its amount to the new Money.
            if (clinicTransaction != null)
            {
                clinicTransaction.TransactionDate = model.TransactionDate;
                clinicTransaction.ClinicBranchId = model.ClinicBranchId;
                clinicTransaction.ClinicLockerId = model.ClinicLockerId;
                model.ClinicMoneyTransactionId = clinicTransaction.ClinicMoneyTransactionId;
                clinicTransaction.In = 0;
                clinicTransaction.Out = model.Money;
                clinicTransaction.ModifiedId = clinicUserId;
                clinicTransaction.ModifiedDate = DateTime.UtcNow;
                clinicTransaction.ModifiedByType = HealthyPlusCore.Enums.UserTypeEnum.ClinicUser;

                // Saved now but still inside the transaction, so a later failure in base.Edit
                // rolls these ledger changes back.
                await db.SaveChangesAsync();
            }
            else
            {
                // No matching withdrawal, so a new one is created and the expense is pointed at
                // it.
                clinicTransaction = await _clinicMoneyTransactionService.Insert(0, model.Money, model.TransactionDate
                    , model.ClinicLockerId, model.ClinicBranchId, clinicId, clinicUserId,
                    HealthyPlusCore.Enums.Table.ClinicMoneyTransactionTypeEnum.Expense);
                model.ClinicMoneyTransactionId = clinicTransaction.ClinicMoneyTransactionId;
            }


            // A null from the base edit is turned into an exception so that the catch rolls back
            // the ledger changes made above.
            var result = await base.Edit(model, clinicId, clinicUserId) ?? throw new Exception("Error in Base Edit of Expense");
            await transaction.CommitAsync();
            return result;
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            await LogError(ex, model);
            return null;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
    {
        var transaction = db.Database.BeginTransaction();
        try
        {
            var data = await GetById(id, clinicId);
            if (data == null) return false;
            // The ledger entry is removed only when the base delete reports success.
            if (await base.Delete(id, clinicId, clinicUserId))
                await _clinicMoneyTransactionService.Remove(clinicId, data.ClinicMoneyTransactionId, HealthyPlusCore.Enums.Table.ClinicMoneyTransactionTypeEnum.Expense);
            // Persists any changes still pending in the context before the commit.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return true;
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            await LogError(ex, id);
            return false;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    public async Task<SearchResponseViewModel> Search(ExpenseSearchModel model,int clinicId,string clinicUserId)
    {
        try
        {
            // Decides whether each row carries creator and modifier names and dates.
            var showUser = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Finance, PermissionTypeEnum.ShowUserDetailsInExpenses);
            var qurey = await GenerateQuery(model,clinicId,clinicUserId);
            // Loads all of the clinic's categories once, keyed by id, so that each row's full
            // category path is built in memory instead of one query per row.
            var categories = await db.ExpenseCategories
                .Where(c => c.ClinicId == clinicId)
                .AsNoTracking()
                .ToDictionaryAsync(c => c.ExpenseCategoryId);


            // Newest first, then paged with Skip and Take from the search model.
            var items = await qurey
                .OrderByDescending(s => s.TransactionDate)
                .Skip(model.Skip)
                .Take(model.Take)
                .ToListAsync();
            // Total runs a separate count over the unpaged filtered query, so it reports all
            // matches rather than the page size.
            return new SearchResponseViewModel
            {
                Total = await qurey.CountAsync(),
                Data = items.Select(s => new
                {
                    s.ExpenseId,
                    s.ExpenseCategoryId,
                    s.TransactionDate,
                    s.Code,
                    s.Title,
                    s.Money,
                    s.ClinicBranchId,
                    s.ClinicLockerId,
                    s.ClinicMoneyTransactionId,
                    LockerName = s.ClinicLocker.Name,
                    ExpenseCategoryName = GetCategoryFullName(s.ExpenseCategoryId,categories),
                    SystemOperationDetails = showUser
                        ? new
                        {
                            CreatedDate = s.CreatedDate,
                            CreatedBy = s.Created.Name,
                            ModifiedDate = s.ModifiedDate,
                            ModifiedBy = s.Modified != null ? s.Modified.Name : null
                        }
                        : null,
                    s.ClinicBranch.Name
                }).ToList<dynamic>(),
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }
    /// <summary>
    /// Exports every matching expense, with no paging, to an .xlsx file and returns its path, or
    /// null on failure.
    /// </summary>
    public async Task<string> ExportExpenseReport(ExpenseSearchModel model, int clinicId, string clinicUserId,string lang)
    {
        try
        {
            var query = await GenerateQuery(model, clinicId, clinicUserId);

            var items = await query.ToListAsync();
            var filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "ExportExpenseReport", "xlsx");
            ExportExpenseReportToExcel(items, filePath,lang);
            return filePath;
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }
    /// <summary>
    /// Builds the path from the root down by walking ParentId links and prepending names. Example:
    /// Utilities under Operations gives "Operations . Utilities". Returns null for a null or
    /// unknown id, and stops early at a parent that is not in the dictionary.
    /// </summary>
    private static string? GetCategoryFullName(
    int? categoryId,
    Dictionary<int, ExpenseCategory> categories)
    {
        if (categoryId == null || !categories.TryGetValue(categoryId.Value, out var current))
            return null;

        var parts = new List<string> { current.Name };

        while (current.ParentId != null &&
               categories.TryGetValue(current.ParentId.Value, out var parent))
        {
            current = parent;
            parts.Insert(0, current.Name);
        }

        return string.Join(" . ", parts);
    }
    /// <summary>
    /// Changes the model in place: branch, locker, date and category fields are replaced before the
    /// query is built.
    /// </summary>
    private async Task<IQueryable<Expense>> GenerateQuery(ExpenseSearchModel model,int clinicId,string clinicUserId)
    {
        // An empty or missing list means all the user's branches; a given list goes through the
        // access check instead.
        if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
            model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
        else
            await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
        if (model.ClinicLockerList == null || model.ClinicLockerList.Count == 0)
            model.ClinicLockerList = await GetClinicUserLockers(clinicUserId);
        else
            await CheckClinicUserClinicLocker(model.ClinicLockerList, clinicUserId);
        // The From/To pair is replaced by the range ToBusinessDayRange builds from the clinic's
        // day start hour, and the query compares TransactionDate against these inclusive bounds.
        var start = await GetClinicDayStartHour(clinicId);
        (model.OperationDateFrom, model.OperationDateTo) = model.OperationDateFrom.ToBusinessDayRange(model.OperationDateTo, start);
        // Selecting a category also matches all its descendants. Distinct removes repeats when
        // picks overlap; choosing A and its child B gives B more than once before Distinct.
        if (model.ExpenseCategoryList != null && model.ExpenseCategoryList.Count > 0)
        {
            var expanded = new List<int>(model.ExpenseCategoryList);
            expanded.AddRange(await _expenseCategoryService.GetAllChildren(model.ExpenseCategoryList));
            model.ExpenseCategoryList = expanded.Distinct().ToList();
        }

        // Includes load the navigation properties read by Search and the export. Each filter is
        // skipped when its value is empty or null. When categories are given, expenses with no
        // category are excluded.
        var qurey = db.Expenses.Include(s => s.ClinicBranch)
            .Include(s => s.Created)
            .Include(s => s.Modified)
            .Include(s => s.ExpenseCategory)
            .Include(s=>s.ClinicLocker)
            .Where(s => s.ClinicId == clinicId
                    && (string.IsNullOrEmpty(model.Title) || s.Title.Contains(model.Title))
                    && (model.ClinicBranchList == null || model.ClinicBranchList.Contains(s.ClinicBranchId))
                    && (model.ClinicLockerList == null || model.ClinicLockerList.Contains(s.ClinicLockerId))
                    && (model.OperationDateFrom == null || s.TransactionDate >= model.OperationDateFrom)
                    && (model.OperationDateTo == null || s.TransactionDate <= model.OperationDateTo)
                    && (model.ExpenseCategoryList == null || model.ExpenseCategoryList.Count==0 || (s.ExpenseCategoryId != null && model.ExpenseCategoryList.Contains(s.ExpenseCategoryId.Value)))
            )
            .AsNoTracking();
        return qurey;
    }
    /// <summary>
    /// Row 1 is a merged title, row 2 holds fixed Arabic column labels, and data starts at row 3.
    /// Only the sheet direction depends on lang.
    /// </summary>
    public static void ExportExpenseReportToExcel(List<Expense> data, string filePath, string lang)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("data");

        if (lang == "ar")
            ws.RightToLeft = true;

        int headerRow = 1;
        // Header
        ws.Cell(headerRow, 1).Value = "تقرير المصروفات";
        // The title spans the six data columns.
        ws.Range(headerRow, 1, headerRow, 6).Merge();
        var header = ws.Cell(headerRow, 1);
        header.Style.Font.Bold = true;
        header.Style.Font.FontSize = 24;
        header.Style.Fill.BackgroundColor = XLColor.LightGreen;
        header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Row 2 is the column-title row; it is frozen, repeated on printed pages, and is the top
        // of the auto-filter range.
        headerRow = 2;
        ws.Cell(headerRow, 1).Value = "الكود";
        ws.Cell(headerRow, 2).Value = "العنوان";
        ws.Cell(headerRow, 3).Value = "التاريخ";
        ws.Cell(headerRow, 4).Value = "السعر";
        ws.Cell(headerRow, 5).Value = "الخزنة";
        ws.Cell(headerRow, 6).Value = "التصنيف";
        
        var headerRange = ws.Range(headerRow, 1, headerRow, 6);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Font.FontSize = 18;
        // Freeze header row
        ws.SheetView.FreezeRows(headerRow);
        // Print title(s) on every page (when printing)
        ws.PageSetup.SetRowsToRepeatAtTop($"{headerRow}:{headerRow}");
        // Culture with Arabic-Indic native digits, used to format the date cells and the
        // page-header date.
        var culture = new CultureInfo("ar-EG");
        culture.NumberFormat.NativeDigits = new[] { "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩" };
        culture.NumberFormat.DigitSubstitution = DigitShapes.NativeNational;
        // Rows
        for (int i = 0; i < data.Count; i++)
        {
            // Data starts after the column titles; i = 0 goes to row 3.
            int row = i+headerRow+1;
            var item = data[i];

            ws.Cell(row, 1).Value = item.Code;
            ws.Cell(row, 2).Value = item.Title;
            // Written as formatted text, so the cell holds a string rather than an Excel date
            // value.
            ws.Cell(row, 3).SetValue(item.TransactionDate.ToString("dd / MM / yyyy", culture));
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Cell(row, 4).Value = item.Money;
            // Money stays numeric and is shown with thousands separators and two decimals.
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 5).Value = item.ClinicLocker.Name;
            // A null category leaves the cell empty.
            ws.Cell(row, 6).Value = item.ExpenseCategory?.Name;
            
            for (int col = 1; col <= 6; col++)
            {
                ws.Cell(row, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
        }
        // Auto width
        ws.Columns().AdjustToContents();

        // Covers the column titles through the last data row; with 5 items that is rows 2 to 7.
        ws.Range(headerRow, 1, headerRow + data.Count, 6).SetAutoFilter();

        // Page header
        ws.PageSetup.Header.Right.AddText("Page &P of &N");
        // The right header uses Excel's &P and &N codes for the page number and page count; the
        // left header shows the server's local date when the file is built.
        ws.PageSetup.Header.Left.AddText(DateTime.Now.ToString("dd / MM / yyyy", culture));

        // Writes the file at the given path; the using declaration disposes the workbook
        // afterwards.
        wb.SaveAs(filePath);
    }

}
