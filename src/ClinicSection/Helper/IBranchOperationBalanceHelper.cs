using HealthyPlusModel.OperationRecordSection;

namespace ClinicService.ClinicSection.Helper
{
    /// <summary>
    /// يدير دفتر أرصدة الفروع (BranchOperationBalance) عند التحويل بين فرعين.
    /// </summary>
    public interface IBranchOperationBalanceHelper
    {
        /// <summary>
        /// Returns no result, so callers cannot tell from the return whether an entry was added.
        /// </summary>
        Task TryAddAsync(
            OperationRecordReceipt receipt,
            int fromClinicBranchId,
            int toClinicBranchId,
            float amount,
            int clinicId,
            string clinicUserId);
    }
}
