/*
 * Declares company money transaction operations: the base business service, a paged search, and
 * statistics, all sharing one search model.
 */
using ClinicModel.PatientSection.Lookup;
using HealthyPlusCore.Models;
using HealthyPlusModel.PatientSection.Lookup;

namespace ClinicService.PatientSection.Lookup;

public interface ICompanyMoneyTransactionService : IBaseBusinessService<CompanyMoneyTransaction, CompanyMoneyTransactionViewModel>
{
    Task<SearchResponseViewModel> Search(CompanyMoneyTransactionsSearchModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// Uses the same search model as Search, but returns a nullable, untyped result.
    /// </summary>
    Task<object?> Statistics(CompanyMoneyTransactionsSearchModel model, int clinicId, string clinicUserId);
}
