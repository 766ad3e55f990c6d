/*
 * Declares profit and loss reporting from one search model: a summary report, paged detail, an
 * Excel export and the clinic's expense category settings.
 */
using ClinicModel.ClinicSection;
using HealthyPlusCore.Models;

namespace ClinicService.ClinicSection
{
    public interface IProfitLossReportService
    {
        Task<ProfitLossReportResponseModel> Report(ProfitLossReportSearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> Detail(ProfitLossReportSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The lang argument is passed to the export and the result is a string.
        /// </summary>
        Task<string> ExportExcel(ProfitLossReportSearchModel model, int clinicId, string clinicUserId, string lang);
        Task<List<int>> GetExpenseCategorySettings(int clinicId);
    }
}
