/*
 * Declares branch-to-branch money operations for a clinic: balance summaries seen from a current
 * branch, search, filter lookups, settling a transfer and repairing stored branch operation
 * balances.
 */
using ClinicModel.ClinicSection;
using ClinicModel.ClinicUserSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.ClinicSection;

namespace ClinicService.ClinicSection
{
    public interface IBranchMoneyTransactionService : IBaseService
    {
        Task<List<ClinicBranchBalanceSummaryViewModel>> GetStatics(int clinicId, int currentBranchId);
        Task<SearchResponseViewModel> Search(ClinicBranchBalanceOperationViewModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Lookups are keyed by the current branch and one other branch.
        /// </summary>
        Task<object?> GetFilterLookups(int currentBranchId, int otherBranchId, int clinicId);
        /// <summary>
        /// The result is a nullable bool, so null is a separate outcome from false.
        /// </summary>
        Task<bool?> SettleTransaction(ClinicMoneyTransferViewModel model, int clinicId, string userId);
        Task<bool> FixBranchOperationBalances(int clinicId);
    }
}
