/*
 * Declares the cash-movement contract for a clinic. It extends generic CRUD with typed insert and
 * removal, search, summaries grouped by day, month, year, type and locker, expense summaries by
 * category, statistics, profit and loss figures, and several summary report generators. All
 * reporting members take the same search model with a clinic id and a clinic user id, so one
 * filter object drives every report.
 */
using ClinicModel.ClinicSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection;
using HealthyPlusModel.ClinicSection;

namespace ClinicService.ClinicSection
{
    /// <summary>
    /// حركة الصندوق
    /// </summary>
    public interface IClinicMoneyTransactionService : IBaseBusinessService<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>
    {
        /// <summary>
        /// Takes separate In and Out amounts plus date, locker, branch and transaction type, rather
        /// than a view model, and returns the stored entity.
        /// </summary>
        Task<ClinicMoneyTransaction> Insert(float In, float Out, DateTime transactionDate, int clinicLockerId, int clinicBranchId, int clinicId, string clinicUserId, ClinicMoneyTransactionTypeEnum type);
        /// <summary>
        /// Clinic id comes before the transaction id here, the reverse of the inherited Delete, and
        /// the transaction type is also required.
        /// </summary>
        Task<int> Remove(int clinicId, int clinicMoneyTransactionId, ClinicMoneyTransactionTypeEnum type);
        Task<SearchResponseViewModel> Search(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The day, month and year summaries share one signature and differ only in the grouping
        /// their names give.
        /// </summary>
        Task<SearchResponseViewModel> SummeryByDay(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> SummeryByMonth(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> SummeryByYear(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> SummeryByType(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<object> Statistics(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId); /// إحصائيات الصندوق
        Task<SearchResponseViewModel> SummeryByLocker(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId); /// ملخص الإيرادات والمصروفات حسب الخزينة
        Task<SearchResponseViewModel> ExpenseSummeryByCategory(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns object rather than a paged search response.
        /// </summary>
        Task<object> ProfitLossNumbers(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> GenerateSummeryReport(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> GenerateSummeryAsync(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// This is the only generator here whose result is nullable, so callers must handle null.
        /// </summary>
        Task<SearchResponseViewModel?> GenerateSummerySearchQuery(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> GenerateTypeSummeryAsync(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The two report variants below split the summary by whether a locker is involved, as
        /// their names state.
        /// </summary>
        Task<SearchResponseViewModel> GenerateSummeryWithLockerReport(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> GenerateSummeryWithOutLockerReport(ClinicMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
    }
}
