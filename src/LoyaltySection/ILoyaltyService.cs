using ClinicModel.LoyaltySection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.LoyaltySection
{
    /// <summary>
    /// Service for managing loyalty program operations including points redemption,
    /// category rate management, and balance tracking.
    /// </summary>
    public interface ILoyaltyService : IBaseService
    {
        /// <summary>
        /// Retrieves all loyalty operation category rates with their redemption configurations.
        /// </summary>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>List of loyalty operation category rate view models</returns>
        Task<List<LoyaltyOperationCategoryRateViewModel>> GetRates(int clinicId, string clinicUserId);

        /// <summary>
        /// Inserts or updates a loyalty operation category rate.
        /// </summary>
        /// <param name="model">The category rate model (null Id = insert, non-null Id = update)</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if the operation was successful</returns>
        Task<bool> UpsertRate(LoyaltyOperationCategoryRateViewModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Gets the current loyalty points balance for a specific patient.
        /// </summary>
        /// <param name="patientId">The patient identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>The patient's current points balance as integer</returns>
        Task<int> GetPatientPointsBalance(int patientId, int clinicId, string clinicUserId);

        /// <summary>
        /// Retrieves a comprehensive summary of loyalty points with redemption values in EGP.
        /// </summary>
        /// <param name="patientId">The patient identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Object containing summary statistics and redeemable category breakdown</returns>
        Task<object> GetPatientPointsSummary(int patientId, int clinicId, string clinicUserId);

        /// <summary>
        /// Gets the loyalty point transaction history for a specific patient,
        /// most recent first.
        /// </summary>
        /// <param name="patientId">The patient identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <param name="take">Maximum transactions to return (default 50)</param>
        /// <param name="skip">Transactions to skip for pagination (default 0)</param>
        /// <returns>Object containing transaction list and total count</returns>
        Task<object> GetPatientPointsTransactions(int patientId, int clinicId, string clinicUserId, int take = 50, int skip = 0);

        /// <summary>
        /// Redeems patient loyalty points against partial payments or treatment costs.
        /// Deducts points and records the financial transaction.
        /// </summary>
        /// <param name="model">Redemption details including patient, category, payment method, and points to use</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Object containing the redemption details</returns>
        Task<object> Redeem(RedeemLoyaltyViewModel model, int clinicId, string clinicUserId);

        /// <summary>
        /// Awards loyalty points for an operation record receipt.
        /// </summary>
        /// <param name="operationRecordReceiptId">The operation record receipt identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        Task AwardForOperationRecordReceiptAsync(int operationRecordReceiptId, int clinicId, string clinicUserId);

        /// <summary>
        /// Awards loyalty points for a sales bill receipt.
        /// </summary>
        /// <param name="salesBillReceiptId">The sales bill receipt identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        Task AwardForSalesBillReceiptAsync(int salesBillReceiptId, int clinicId, string clinicUserId);
    }
}
