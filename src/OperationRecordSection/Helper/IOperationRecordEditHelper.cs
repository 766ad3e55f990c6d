/*
 * Edit-side helper contract for operation records. Each method takes an OperationRecordViewModel
 * plus either an existing consuming entity or an operation record id.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection.Helper
{
    public interface IOperationRecordEditHelper
    {
        Task EditPatientBundleConsuming(OperationRecordViewModel model, PatientBundleConsuming bundleComsuming, int clinicId, string clinicUserId);
        Task EditPatientBundleItemTransferConsuming(OperationRecordViewModel model, PatientBundleItemTransferConsuming transferConsuming, int clinicId, string clinicUserId);
        /// <summary>
        /// Drug and device edits take the operation record id, while the bundle edits take the
        /// existing consuming entity instead.
        /// </summary>
        Task EditOperationRecordDrug(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId);
        Task EditDevice(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId);
    }
}
