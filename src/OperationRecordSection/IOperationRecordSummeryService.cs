/*
 * Contract for operation record Summery reports on IBaseService and IBaseCommonHelper. Each report
 * method takes the same OperationRecordSummerySearchModel and returns a SearchResponseViewModel.
 * The reports cover expenses, records with no payment, bundle payments and consuming, money
 * transactions and packages, returned packages and bundles, and a simple Summery.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    /// <summary>
    /// Inherits no entity-bound base business service, only IBaseService and the common helper.
    /// </summary>
    public interface IOperationRecordSummeryService : IBaseService, HealthyPlusCommonHelper.IBaseCommonHelper
    {
        Task<SearchResponseViewModel> ExpensesSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> OperationRecordsWithNoPayment(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> PatientBundlePaymentSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> PatientBundleConsumingSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        // perform money transaction summery
        Task<SearchResponseViewModel> PatientMoneyTransactionSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// The returned-package and returned-bundle reports are separate calls from the plain
        /// package and bundle reports.
        /// </summary>
        Task<SearchResponseViewModel> PatientMoneyPackageSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> ReturnedPatientMoneyPackageSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> ReturnedPatientBundleSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        Task<SearchResponseViewModel> SimpleSummery(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns dynamic rather than SearchResponseViewModel, so this contract does not fix the
        /// shape of the statistics.
        /// </summary>
        Task<dynamic> Statistics(OperationRecordSummerySearchModel model, int clinicId, string clinicUserId);
    }
}
