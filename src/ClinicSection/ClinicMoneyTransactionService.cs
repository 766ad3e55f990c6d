/*
 * Records clinic money movements (amounts in and out, tied to a branch and a locker) and builds
 * filtered listings and aggregate reports over them. Insert and Edit run the user's branch and
 * locker checks before handing off to the base service, while a second Insert overload builds and
 * saves an entity directly with a freshly drawn code. Every report first passes its search model
 * through Prequrey, which fills empty branch and locker filters from the user's own branches and
 * lockers (or checks the ones supplied) and reshapes the date bounds with the clinic's day start
 * hour. GenerateQurey and GenerateSummeryQurey then build deferred queries from that model, which
 * each report counts, pages, sums or groups. Report methods catch any exception, log it with the
 * input model, and return null.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.ClinicSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ClinicService.ClinicSection;


public partial class ClinicMoneyTransactionService : BaseBusinessService<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>, IClinicMoneyTransactionService
{
    #region Constructors

    /// <summary>
    /// All dependencies go straight to the base service; the db context used throughout this class
    /// comes from there.
    /// </summary>
    public ClinicMoneyTransactionService(HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
    }

    #endregion Constructors

    #region Insert
    /// <summary>
    /// The branch check and the locker check are awaited in turn before base.Insert, so if either
    /// throws, no record reaches the base insert.
    /// </summary>
    public async override Task<ClinicMoneyTransactionViewModel> Insert(ClinicMoneyTransactionViewModel model, int clinicId, string clinicUserId)
    {
        await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId); // Check clinic user clinicBranch
        await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId); // Check clinic user clinicLocker
        return await base.Insert(model, clinicId, clinicUserId);
    }

    #endregion Insert

    #region Edit

    /// <summary>
    /// Same guard order as Insert: both ownership checks complete before base.Edit runs, so an edit
    /// that fails a check never touches the stored record.
    /// </summary>
    public async override Task<ClinicMoneyTransactionViewModel> Edit(ClinicMoneyTransactionViewModel model, int clinicId, string clinicUserId)
    {
        await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId); // Check clinic user clinicBranch
        await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId); // Check clinic user clinicLocker
        return await base.Edit(model, clinicId, clinicUserId);
    }

    /// <summary>
    /// Internal overload that skips the branch and locker checks and saves immediately, returning
    /// the tracked entity after SaveChangesAsync so any store-generated key is available to the
    /// caller.
    /// </summary>
    public async Task<ClinicMoneyTransaction> Insert(float In, float Out, DateTime transactionDate, int clinicLockerId,
    int clinicBranchId, int clinicId, string clinicUserId, ClinicMoneyTransactionTypeEnum type)
    {
        // The code comes from NextCode for this clinic and is awaited before the entity is built;
        // CreatedDate is stamped in UTC and the creator is always recorded as a clinic user.
        ClinicMoneyTransaction clinic = new ClinicMoneyTransaction()
        {
            TransactionTypeId = type,
            Code = await NextCode<ClinicMoneyTransaction>(clinicId),
            ClinicId = clinicId,
            In = In,
            Out = Out,
            CreatedDate = DateTime.UtcNow,
            CreatedId = clinicUserId,
            CreatedByType = HealthyPlusCore.Enums.UserTypeEnum.ClinicUser,
            TransactionDate = transactionDate,
            ClinicBranchId = clinicBranchId,
            ClinicLockerId = clinicLockerId
        };
        // AddAsync only stages the entity; the following SaveChangesAsync writes it, so both steps
        // are needed for the row to exist.
        await db.ClinicMoneyTransactions.AddAsync(clinic);
        await db.SaveChangesAsync();
        return clinic;
    }

    #endregion Edit

    #region Remove

    /// <summary>
    /// Matches on clinic, id and transaction type together, so a caller passing the wrong type
    /// removes nothing and gets 0. When a row matches, the result is the entry count from
    /// SaveChangesAsync. No exception handling here, so database errors reach the caller.
    /// </summary>
    public async Task<int> Remove(int clinicId, int clinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum type)
    {
        ClinicMoneyTransaction ClinicMoneyTransaction = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicMoneyTransactionId == clinicMoneyTransactionId
        && a.TransactionTypeId == type);
        if (ClinicMoneyTransaction != null)
        {
            db.ClinicMoneyTransactions.Remove(ClinicMoneyTransaction);
            return await db.SaveChangesAsync();
        }
        return 0;
    }

    /// <summary>
    /// Deletes only top-level user-entered transactions: rows with a related parent or any other
    /// type are not found, giving false. Not found and a failure both return false, so callers
    /// cannot tell them apart.
    /// </summary>
    public async override Task<bool> Delete(int id, int clinicId, string clinicUserId)
    {
        try
        {
            var model = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(s => s.ClinicMoneyTransactionId == id && s.ClinicId == clinicId && s.RelatedClinicMoneyTransactionId == null
                && s.TransactionTypeId == ClinicMoneyTransactionTypeEnum.User);
            if (model == null) return false;
            db.ClinicMoneyTransactions.Remove(model);
            await db.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            // The failing id is logged alongside the exception before false is returned.
            await LogError(ex, id);
            return false;
        }
    }

    #endregion Remove

    #region Search

    /// <summary>
    /// Counting and paging run as two separate database queries over the same deferred query; Total
    /// is the full filtered count while Data holds at most model.Take rows after skipping
    /// model.Skip.
    /// </summary>
    public async Task<SearchResponseViewModel> Search(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            // GenerateQurey also runs Prequrey, so the branch and locker filters here are already
            // limited to what the user may see.
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            return new SearchResponseViewModel()
            {
                Total = await qurey.CountAsync(),
                Data = await qurey.Skip(model.Skip).Take(model.Take).ToListAsync()
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Body matches Search: the same filtered query, counted and paged the same way, with no extra
    /// grouping applied in this method.
    /// </summary>
    public async Task<SearchResponseViewModel> SummeryByLocker(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            return new SearchResponseViewModel()
            {
                Total = await qurey.CountAsync(),
                Data = await qurey.Skip(model.Skip).Take(model.Take).ToListAsync()
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Body matches Search: the same filtered query, counted and paged the same way, with no extra
    /// grouping applied in this method.
    /// </summary>
    public async Task<SearchResponseViewModel> SummeryByDay(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            return new SearchResponseViewModel()
            {
                Total = await qurey.CountAsync(),
                Data = await qurey.Skip(model.Skip).Take(model.Take).ToListAsync()
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Body matches Search: the same filtered query, counted and paged the same way, with no extra
    /// grouping applied in this method.
    /// </summary>
    public async Task<SearchResponseViewModel> SummeryByMonth(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            return new SearchResponseViewModel()
            {
                Total = await qurey.CountAsync(),
                Data = await qurey.Skip(model.Skip).Take(model.Take).ToListAsync()
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Body matches Search: the same filtered query, counted and paged the same way, with no extra
    /// grouping applied in this method.
    /// </summary>
    public async Task<SearchResponseViewModel> SummeryByYear(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            return new SearchResponseViewModel()
            {
                Total = await qurey.CountAsync(),
                Data = await qurey.Skip(model.Skip).Take(model.Take).ToListAsync()
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Body matches Search: the same filtered query, counted and paged the same way, with no extra
    /// grouping applied in this method.
    /// </summary>
    public async Task<SearchResponseViewModel> SummeryByType(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            return new SearchResponseViewModel()
            {
                Total = await qurey.CountAsync(),
                Data = await qurey.Skip(model.Skip).Take(model.Take).ToListAsync()
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Returns two pairs of sums: In and Out over the filtered search, and totalIn and totalOut
    /// over every transaction in the user's branches and lockers regardless of dates or income and
    /// expense flags. Each sum is its own database query, four in all.
    /// </summary>
    public async Task<object> Statistics(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            List<int> clinicBranchList = await GetClinicUserBranches(clinicUserId);
            List<int> clinicLockerList = await GetClinicUserLockers(clinicUserId);
            // Unlike GenerateQurey, this query keeps transactions that have a related parent and
            // returns whole entities, so the sums cover child rows too.
            IQueryable<ClinicMoneyTransaction>? qurey = await GenerateSummeryQurey(model, clinicId, clinicUserId);
            // Built from the user's full branch and locker lists directly, not from the model, so
            // narrowing the search filters never changes totalIn or totalOut.
            IQueryable<ClinicMoneyTransaction>? totalQuery = db.ClinicMoneyTransactions
            .Where(s => s.ClinicId == clinicId && clinicBranchList.Contains(s.ClinicBranchId) && clinicLockerList.Contains(s.ClinicLockerId));
            if (qurey == null) return null;
            // Example: with a date range holding entries of 100 in and 30 out, In is 100 and Out
            // is 30, while totalIn and totalOut also include every undated-range entry for the
            // same branches and lockers.
            float In = await qurey.SumAsync(y => y.In);
            float Out = await qurey.SumAsync(y => y.Out);

            float totalIn = await totalQuery.SumAsync(s => s.In);
            float totalOut = await totalQuery.SumAsync(s => s.Out);

            // Anonymous object whose property names come from the local variables, so renaming a
            // variable renames the returned field.
            return new
            {
                In,
                Out,
                totalIn,
                totalOut
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Sums expense category item links of Fees transactions per expense category, within the
    /// model's category, branch, locker and date filters. The result is not paged: Total is the
    /// number of category groups returned.
    /// </summary>
    public async Task<SearchResponseViewModel> ExpenseSummeryByCategory(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            // Prequrey must run first so the branch and locker lists used inside the query are
            // populated or checked.
            model = await Prequrey(model, clinicId, clinicUserId);

            // Starts from category items and left-joins both their category and their transaction
            // links, so items without links are carried as nulls into the where clause.
            var data = await (from eci in db.ClinicExpenseCategoryItems
                              join ecc in db.ClinicExpenseCategories on eci.ClinicExpenseCategoryId equals ecc.ClinicExpenseCategoryId into eccs
                              from ecc in eccs.DefaultIfEmpty()
                              join ecit in db.ClinicMoneyTransactionClinicExpenseCategoryItems.Where(d =>
                                d.ClinicMoneyTransaction.ClinicId == clinicId
                                && d.ClinicMoneyTransaction.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Fees
                                && model.ClinicExpenseCategoryList.Contains(d.ClinicExpenseCategoryItem.ClinicExpenseCategoryId)
                                && (model.ClinicBranchList.Count == 0 || model.ClinicBranchList.Contains(d.ClinicMoneyTransaction.ClinicBranchId))
                                && (model.ClinicLockerList.Count == 0 || model.ClinicLockerList.Contains(d.ClinicMoneyTransaction.ClinicLockerId))
                                && (model.DateFrom == null || model.DateFrom.Value.Date <= d.ClinicMoneyTransaction.TransactionDate.Date)
                                && (model.DateTo == null || model.DateTo.Value.Date >= d.ClinicMoneyTransaction.TransactionDate.Date)
                              ) on eci.ClinicExpenseCategoryItemId equals ecit.ClinicExpenseCategoryItemId into cecit
                              from ecit in cecit.DefaultIfEmpty()

                              where model.ClinicExpenseCategoryList.Contains(eci.ClinicExpenseCategoryId)
                              && (model.ClinicBranchList.Count == 0 || model.ClinicBranchList.Contains(ecit.ClinicMoneyTransaction.ClinicBranchId))
                              && (model.ClinicLockerList.Count == 0 || model.ClinicLockerList.Contains(ecit.ClinicMoneyTransaction.ClinicLockerId))
                              && (model.DateFrom == null || model.DateFrom.Value.Date <= ecit.ClinicMoneyTransaction.TransactionDate.Date)
                              && (model.DateTo == null || model.DateTo.Value.Date >= ecit.ClinicMoneyTransaction.TransactionDate.Date)
                              group ecit by new
                              {
                                  // Grouping by both name and id keeps two categories that share a
                                  // name in separate groups.
                                  ecc.ClinicExpenseCategoryName,
                                  ecc.ClinicExpenseCategoryId
                              } into g
                              select new
                              {
                                  // Price and TotalPrice are summed over the link rows in each
                                  // group, not over the transactions' own In or Out.
                                  g.Key.ClinicExpenseCategoryName,
                                  g.Key.ClinicExpenseCategoryId,
                                  Price = g.Sum(s => s.Price),
                                  TotalPrice = g.Sum(s => s.TotalPrice)
                              }

                              ).ToListAsync();
            // Because the where clause tests the joined link's transaction again, an item with no
            // matching link passes only when both lists are empty and both date bounds are null.
            return new SearchResponseViewModel()
            {
                Total = data.Count,
                Data = data
            };
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Builds visit and revenue counts per day, month and year from appointment transactions, then
    /// adds a row for today's pending company visit types when today falls inside the requested
    /// range.
    /// </summary>
    public async Task<object> ProfitLossNumbers(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        try
        {
            IQueryable<object>? qurey = await GenerateQurey(model, clinicId, clinicUserId);
            // Loads the whole filtered query into memory with no paging, then keeps only
            // Appointment rows; the dynamic cast is needed because GenerateQurey returns an
            // untyped projection.
            List<dynamic> transactions = (await qurey.ToListAsync())
                .Cast<dynamic>()
                .Where(s => (ClinicMoneyTransactionTypeEnum)s.TransactionTypeId == ClinicMoneyTransactionTypeEnum.Appointment)
                .ToList();
            // Distinct visit type ids let one database query load every needed visit type instead
            // of one per transaction.
            List<int?> visitTypeIds = transactions.Select(s => (int?)s.VisitTypeId).Distinct().ToList();
            // Visit types are fetched once and joined in memory below, because the transactions
            // are already materialised.
            var visitTypes = await db.VisitTypes.Where(vt => visitTypeIds.Contains(vt.VisitTypeId)).ToListAsync();

            // In-memory left join: a transaction whose visit type is missing keeps vt as null, and
            // HasLab and HasImaging then fall back to false.
            var data = (from trans in transactions
                        join vt in visitTypes on (int?)trans.VisitTypeId equals (int?)vt.VisitTypeId into vts
                        from vt in vts.DefaultIfEmpty()
                        select new
                        {
                            // Number is the constant 1 from GenerateQurey, so IsVisit is 1 for
                            // rows without an item count and IsPackageVisit is 1 for rows with
                            // one; the other field stays null.
                            TransactionDate = (DateTime)trans.TransactionDate,
                            Year = (int)trans.Year,
                            Month = (int)trans.Month,
                            Day = (int)trans.Day,
                            IsVisit = trans.MoneyNumberOfItem == null ? (int?)trans.Number : null,
                            IsPackageVisit = trans.MoneyNumberOfItem != null ? (int?)trans.Number : null,
                            TotalPrice = (float)trans.TotalPrice,
                            HasLab = vt != null && vt.HasLab == true,
                            HasImaging = vt != null && vt.HasImaging == true,
                            MoneyNumberOfItem = (int?)trans.MoneyNumberOfItem
                        }
                        into g
                        group g by new
                        {
                            // Groups on the calendar date plus year, month and day, giving one row
                            // per day that has appointment transactions.
                            TransactionDate = g.TransactionDate.Date,
                            g.Year,
                            g.Month,
                            g.Day
                        } into g
                        select new
                        {
                            // Example: a day with three rows, two lacking an item count and one
                            // having it, yields Visit 2, PackageVisit 1 and Examintion 1, since
                            // both later sums reduce to IsPackageVisit ?? 0.
                            g.Key.TransactionDate,
                            g.Key.Year,
                            g.Key.Month,
                            g.Key.Day,
                            Visit = g.Sum(s => s.IsVisit),
                            PackageVisit = g.Sum(s => s.MoneyNumberOfItem == null && (s.IsPackageVisit == null || s.IsPackageVisit == 0) ? 0 : s.IsPackageVisit ?? 0),
                            Examintion = g.Sum(s => s.MoneyNumberOfItem != null && (s.IsPackageVisit == null || s.IsPackageVisit == 0) ? 0 : s.IsPackageVisit ?? 0),
                            TotalWithoutAdditions = g.Sum(s => s.TotalPrice),
                            LabTotalNumbers = g.Sum(s => s.HasLab ? 1 : 0),
                            ImageTotalNumbers = g.Sum(s => s.HasImaging ? 1 : 0),
                        }
                        ).ToList();
            // Both branches of the conditional must yield the same anonymous type, so the second
            // select has to keep the first's property names, order and types exactly. Today's row
            // is appended only when UTC today lies between the date bounds, with an open bound
            // counting as a match.
            data = data.Concat((model.DateFrom == null || model.DateFrom.Value.Date <= DateTime.UtcNow.Date)
                                  && (model.DateTo == null || model.DateTo.Value.Date >= DateTime.UtcNow.Date) ?
                                  await (from com in db.ClinicCompanyVisitTypes.Where(s => s.CompanyVisitTypeId > 9
                                         && (model.ClinicBranchList.Count == 0 || model.ClinicBranchList.Contains(s.ClinicBranchId))
                                         && (model.ClinicLockerList.Count == 0 || model.ClinicLockerList.Contains(s.ClinicLockerId))
                                         && (model.VisitTypeList.Count == 0 || model.VisitTypeList.Contains(s.VisitTypeId))
                                         && (model.PatientList.Count == 0 || model.PatientList.Contains(s.PatientId.Value))
                                         && (model.AppointmentStatusList.Count == 0 || model.AppointmentStatusList.Contains(s.AppointmentStatusId)))
                                         join vt in db.VisitTypes on com.VisitTypeId equals vt.VisitTypeId into vts
                                         from vt in vts.DefaultIfEmpty()
                                         select new
                                         {
                                             // Every company visit type row is stamped with UTC
                                             // now, so grouping collapses them into at most one
                                             // row for today. If transactions already produced a
                                             // row for today, DailyReports lists two entries for
                                             // that date, while the monthly and yearly groupings
                                             // add them together.
                                             TransactionDate = DateTime.UtcNow,
                                             Year = DateTime.UtcNow.Year,
                                             Month = DateTime.UtcNow.Month,
                                             Day = DateTime.UtcNow.Day,
                                             Visit = com.MoneyNumberOfItem == null ? 1 : (int?)null,
                                             PackageVisit = com.MoneyNumberOfItem != null ? 1 : (int?)null,
                                             TotalWithoutAdditions = (float)(com.Price ?? 0),
                                             LabTotalNumbers = vt.HasLab == true ? 1 : 0,
                                             ImageTotalNumbers = vt.HasImaging == true ? 1 : 0,
                                         }
                                         into g
                                         group g by new
                                         {
                                             // The group key mirrors the first query's key so the
                                             // two result lists share one element type.
                                             TransactionDate = g.TransactionDate.Date,
                                             g.Year,
                                             g.Month,
                                             g.Day
                                         } into g
                                         select new
                                         {
                                             // Here Examintion repeats the PackageVisit sum, and a
                                             // missing visit type counts as no lab and no imaging.
                                             g.Key.TransactionDate,
                                             g.Key.Year,
                                             g.Key.Month,
                                             g.Key.Day,
                                             Visit = g.Sum(s => s.Visit),
                                             PackageVisit = g.Sum(s => s.PackageVisit ?? 0),
                                             Examintion = g.Sum(s => s.PackageVisit ?? 0),
                                             TotalWithoutAdditions = g.Sum(s => s.TotalWithoutAdditions),
                                             LabTotalNumbers = g.Sum(s => s.LabTotalNumbers),
                                             ImageTotalNumbers = g.Sum(s => s.ImageTotalNumbers),
                                         }
                                         ).ToListAsync()
                                         : []).ToList();

            // Monthly and yearly figures are regrouped from the daily list, so they include the
            // appended row for today as well. The month key is the year, a hyphen and the month
            // number, and each report is ordered by its key.
            return new
            {
                DailyReports = data.Select(s => new
                {
                    Day = s.TransactionDate,
                    s.Visit,
                    s.PackageVisit,
                    s.Examintion,
                    s.LabTotalNumbers,
                    s.ImageTotalNumbers,
                    s.TotalWithoutAdditions
                })
                    .OrderBy(s => s.Day),
                MonthlyReports = data.GroupBy(g => new { g.Year, g.Month })
                    .Select(x => new
                    {
                        Month = x.Key.Year + "-" + x.Key.Month,
                        Visit = x.Sum(s => s.Visit),
                        PackageVisit = x.Sum(s => s.PackageVisit),
                        Examintion = x.Sum(s => s.Examintion),
                        LabTotalNumbers = x.Sum(s => s.LabTotalNumbers),
                        ImageTotalNumbers = x.Sum(s => s.ImageTotalNumbers),
                        TotalWithoutAdditions = x.Sum(s => s.TotalWithoutAdditions),
                    })
                    .OrderBy(s => s.Month),
                YearlyReports = data.GroupBy(g => new { g.Year })
                    .Select(x => new
                    {
                        Year = x.Key.Year,
                        Visit = x.Sum(s => s.Visit),
                        PackageVisit = x.Sum(s => s.PackageVisit),
                        Examintion = x.Sum(s => s.Examintion),
                        LabTotalNumbers = x.Sum(s => s.LabTotalNumbers),
                        ImageTotalNumbers = x.Sum(s => s.ImageTotalNumbers),
                        TotalWithoutAdditions = x.Sum(s => s.TotalWithoutAdditions),
                    })
                    .OrderBy(s => s.Year)
            };
        }
        catch (Exception ex)
        {
            // On any failure the whole report is discarded and null returned after logging the
            // model.
            await LogError(ex, model);
            return null;
        }
    }

    /// <summary>
    /// Normalises the search model before querying: a null or empty branch or locker list is
    /// replaced with the user's own, while a supplied list is checked instead. It returns the model
    /// so callers can reassign it.
    /// </summary>
    private async Task<ClinicMoneyTransactionSearchModel> Prequrey(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {

        #region Empty list

        // Null and empty are treated alike, so queries built afterwards can call Count on the list
        // without a null check.
        if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
        {
            model.ClinicBranchList = await GetClinicUserBranches(clinicUserId); // Get Clinic User Branches
        }
        else
        {
            await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId); // Check clinic user clinicBranch
        }

        // Lockers follow the same rule as branches, independently: supplying branches does not
        // stop lockers from being filled in.
        if (model.ClinicLockerList == null || model.ClinicLockerList.Count == 0)
        {
            model.ClinicLockerList = await GetClinicUserLockers(clinicUserId);
        }
        else
        {
            await CheckClinicUserClinicLocker(model.ClinicLockerList, clinicUserId); // Check clinic user clinicLocker
        }

        #endregion Empty list
        // The clinic's day start hour is read before the bounds are rewritten, because
        // ToBusinessDayRange needs it to turn DateFrom and DateTo into business-day bounds.
        int clinicDayStartHour = await GetClinicDayStartHour(clinicId);

        (model.DateFrom, model.DateTo) = model.DateFrom.ToBusinessDayRange(model.DateTo, clinicDayStartHour);
        return model;
    }
    /// <summary>
    /// Returns a deferred query; nothing runs against the database until the caller counts, pages
    /// or lists it.
    /// </summary>
    private async Task<IQueryable<object>> GenerateQurey(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        model = await Prequrey(model, clinicId, clinicUserId);
        // Dates are compared on the date part only, on both sides. IsIncome and IsExpenses act as
        // switches: any non-null value, even false, demands In > 0 or Out > 0, and setting both
        // keeps only rows with both positive.
        var qurey = from transaction in db.ClinicMoneyTransactions.Where(y => (model.ClinicMoneyTransactionId == null || model.ClinicMoneyTransactionId == y.ClinicMoneyTransactionId)
                                                                              && (model.DateFrom == null || model.DateFrom.Value.Date <= y.TransactionDate.Date)
                                                                              && (model.DateTo == null || model.DateTo.Value.Date >= y.TransactionDate.Date)
                                                                              && (model.ClinicBranchList.Count == 0 || model.ClinicBranchList.Contains(y.ClinicBranchId))
                                                                              && (model.ClinicLockerList.Count == 0 || model.ClinicLockerList.Contains(y.ClinicLockerId))
                                                                              && (model.IsIncome == null || y.In > 0)
                                                                              && (model.IsExpenses == null || y.Out > 0)
                                                                  )
                    where transaction.RelatedClinicMoneyTransactionId == null && transaction.ClinicId == clinicId
                    select new
                    {
                        // TransactionTypeId, VisitTypeId, MoneyNumberOfItem, Number and TotalPrice
                        // are read by name through dynamic in ProfitLossNumbers, so renaming them
                        // here breaks that method at run time, not at compile time.
                        TransactionDate = transaction.TransactionDate,
                        Year = transaction.TransactionDate.Year,
                        Month = transaction.TransactionDate.Month,
                        Day = transaction.TransactionDate.Day,
                        ClinicMoneyTransactionId = transaction.ClinicMoneyTransactionId,
                        ClinicBranchId = transaction.ClinicBranchId,
                        ClinicLockerId = transaction.ClinicLockerId,
                        TransactionTypeId = transaction.TransactionTypeId,
                        In = transaction.In,
                        Out = transaction.Out,
                        VisitTypeId = transaction.ClinicAppointment.VisitTypeId,
                        MoneyID = transaction.ClinicExpenseCategoryItemId,
                        MoneyType = transaction.ClinicExpenseCategoryItem.Name,
                        MoneyNumberOfItem = transaction.ClinicExpenseCategoryItem.NumberOfItem,
                        Number = 1,
                        TotalPrice = transaction.In
                    };
        // The query also excludes transactions that have a related parent, so only top-level
        // entries are listed.
        return qurey;
    }

    /// <summary>
    /// Same filters as GenerateQurey but returns entities, keeps child transactions, and puts the
    /// clinic condition inside the single Where.
    /// </summary>
    private async Task<IQueryable<ClinicMoneyTransaction>> GenerateSummeryQurey(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId)
    {
        model = await Prequrey(model, clinicId, clinicUserId);
        // Deferred like GenerateQurey; Statistics runs its two sums on this query as separate
        // database calls.
        var qurey = db.ClinicMoneyTransactions.Where(y =>
        y.ClinicId == clinicId
        && (model.ClinicMoneyTransactionId == null || model.ClinicMoneyTransactionId == y.ClinicMoneyTransactionId)
        && (model.DateFrom == null || model.DateFrom.Value.Date <= y.TransactionDate.Date)
        && (model.DateTo == null || model.DateTo.Value.Date >= y.TransactionDate.Date)
        && (model.ClinicBranchList.Count == 0 || model.ClinicBranchList.Contains(y.ClinicBranchId))
        && (model.ClinicLockerList.Count == 0 || model.ClinicLockerList.Contains(y.ClinicLockerId))
        && (model.IsIncome == null || y.In > 0)
        && (model.IsExpenses == null || y.Out > 0));

        return qurey;
    }
    #endregion Search
}
