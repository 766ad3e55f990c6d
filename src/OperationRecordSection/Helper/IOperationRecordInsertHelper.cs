/*
 * Insert-side helper contract for operation records. InsertCore returns an OperationRecord entity.
 * The other steps take either that entity or its id: bundle consuming, bundle item transfer
 * consuming, device laser, feedback message and company normalising.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection.Helper
{
    public interface IOperationRecordInsertHelper
    {
        Task<OperationRecord> InsertCore(OperationRecordViewModel model, int clinicId, string clinicUserId);
        Task PatientBundleConsuming(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId);
        Task PatientBundleItemTransferConsuming(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId);
        Task DeviceLaser(OperationRecord operationRecord, OperationRecordViewModel model, int clinicId, string clinicUserId);
        Task FeedBackMessage(OperationRecord operationRecord, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns a float price from one drug line and the clinic id alone, with no clinic user
        /// id.
        /// </summary>
        Task<float> CalculateConsumablePrice(OperationRecordDrug drug, int clinicId);
        Task CheckDiscount(OperationRecordViewModel model, int clinicId, string clinicUserId);
        Task NormalizeOperationRecordCompanyAsync(OperationRecord operationRecord, int clinicId);
    }
}
