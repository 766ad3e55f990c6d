/*
 * Loyalty point operations of a clinic. It reads and upserts the point rates per operation
 * category, reads a patient's balance, summary and paged transaction history, awards points for an
 * operation record receipt and redeems points. Every call takes the clinic id and the acting
 * clinic user id. OperationRecordInsertHelper calls the award method right after it saves a paid
 * receipt.
 */
using ClinicModel.LoyaltySection;

using HealthyPlusModel.LoyaltySection;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.LoyaltySection
{
    public interface ILoyaltyService
    {
        Task<List<LoyaltyOperationCategoryRateViewModel>> GetRates(int clinicId, string clinicUserId);
        Task<bool> UpsertRate(LoyaltyOperationCategoryRateViewModel model, int clinicId, string clinicUserId);

        Task<int> GetPatientPointsBalance(int patientId, int clinicId, string clinicUserId);
        Task<object> GetPatientPointsSummary(int patientId, int clinicId, string clinicUserId);

        /// <summary>
        /// When a caller leaves them out, take defaults to 50 and skip to 0.
        /// </summary>
        Task<object> GetPatientPointsTransactions(
            int patientId,
            int clinicId,
            string clinicUserId,
            int take = 50,
            int skip = 0
        );

        // Called after an OperationRecordReceipt is inserted (e.g., from OperationRecordService or ReceiptController)
        Task AwardForOperationRecordReceiptAsync(int operationRecordReceiptId, int clinicId, string clinicUserId);

        // Redeem points into patient money package + clinic money transaction
        Task<object> Redeem(
            RedeemLoyaltyViewModel model,
            int clinicId,
            string clinicUserId
        );
    }

}
