/*
 * Declares staff operations on top of the base business service. It covers search and term lookup,
 * a ledger of entries, monthly summaries, attendance import, pay periods, and installment plans.
 * Every method is scoped by clinic and user id.
 */
using ClinicModel.StaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.StaffSection;

namespace ClinicService.StaffSection;

public interface IStaffService : IBaseBusinessService<Staff, StaffViewModel>
{
    Task<SearchResponseViewModel> Search(StaffSearchModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// includeIds is passed as a string rather than a list.
    /// </summary>
    Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);
    /// <summary>
    /// دریافت ریز تراکنش‌های کارمند (اختیاری بر اساس سال و ماه)
    /// </summary>
    Task<List<StaffLedgerEntryViewModel>> GetLedger(int staffId, int? year, int? month, int clinicId, string clinicUserId);
    /// <summary>
    /// ثبت تراکنش دستی (پاداش، مرخصی، جریمه، اصلاح)
    /// </summary>
    Task<StaffLedgerEntryViewModel> AddLedgerEntry(StaffAddLedgerEntryModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// دریافت خلاصه ماهانه کارمند
    /// </summary>
    Task<StaffMonthSummaryViewModel?> GetMonthSummary(int staffId, int year, int month, int clinicId, string clinicUserId);
    /// <summary>
    /// بارگذاری فایل اکسل حضور و غیاب
    /// </summary>
    Task<StaffAttendanceImportResultViewModel> ImportAttendance(StaffAttendanceImportModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Pay periods are handled as a group: open one, list them by optional year and branch, close
    /// one, and read the monthly staff summaries for one period by its id.
    /// </summary>
    Task<StaffPayPeriodViewModel> OpenPayPeriod(StaffOpenPayPeriodModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// A null year or null branch leaves that filter unset.
    /// </summary>
    Task<List<StaffPayPeriodViewModel>> GetPayPeriods(int? year, int? clinicBranchId, int clinicId, string clinicUserId);
    Task<StaffPayPeriodViewModel> ClosePayPeriod(StaffClosePayPeriodModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Returns the same summary view model as GetMonthSummary, but as a list for one pay period.
    /// </summary>
    Task<List<StaffMonthSummaryViewModel>> GetPayPeriodSummaries(int staffPayPeriodId, int clinicId, string clinicUserId);
    /// <summary>
    /// Installment plans are created from a model and then listed per staff member.
    /// </summary>
    Task<StaffInstallmentPlanViewModel> CreateInstallmentPlan(StaffCreateInstallmentPlanModel model, int clinicId, string clinicUserId);
    Task<List<StaffInstallmentPlanViewModel>> GetInstallmentPlans(int staffId, int clinicId, string clinicUserId);
}
