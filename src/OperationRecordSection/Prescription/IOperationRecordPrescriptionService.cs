using ClinicModel.OperationRecordSection;

namespace ClinicService.OperationRecordSection.Prescription
{
    public interface IOperationRecordPrescriptionService
    {
        /// <summary>
        /// Returns a non-nullable task result, so this contract gives callers no null to mark a
        /// record without a prescription.
        /// </summary>
        Task<OperationRecordPrescriptionViewModel> GetByOperationRecordId(int operationRecordId, int clinicId, string clinicUserId);

        /// <summary>
        /// Takes the whole view model and returns the stored result, so callers should read
        /// generated values from the returned model, not from the one they passed in.
        /// </summary>
        Task<OperationRecordPrescriptionViewModel> Upsert(
            OperationRecordPrescriptionViewModel model,
            int clinicId,
            string clinicUserId);

        /// <summary>
        /// Keyed by operation record id, not prescription id, so it acts on the prescription tied
        /// to that record.
        /// </summary>
        Task<bool> Delete(
            int operationRecordId,
            int clinicId,
            string clinicUserId);

        /// <summary>
        /// تولید و ذخیره فایل PDF نسخه دارویی
        /// </summary>
        /// <param name="operationRecordId">شناسه پرونده عملیات</param>
        /// <param name="paperSize">سایز کاغذ (A0, A1, A2, A3, A4, A5, A6, A7, NSize)</param>
        /// <param name="clinicId">شناسه کلینیک</param>
        /// <param name="clinicUserId">شناسه کاربر</param>
        /// <param name="lang">زبان (fa/en)</param>
        /// <returns>نام فایل PDF تولید شده</returns>
        Task<string> Print(
            int operationRecordId,
            string paperSize,
            int clinicId,
            string clinicUserId,
            string lang
        );
    }
}
