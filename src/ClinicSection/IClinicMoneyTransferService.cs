using ClinicModel.ClinicSection;

namespace ClinicService.ClinicSection
{
    /// <summary>
    /// تحويل الأموال
    /// </summary>
    public interface IClinicMoneyTransferService : IBaseService
    {
        /// <summary>
        /// التحويل بين الصناديق او الفروع الداخلية
        /// </summary>
        Task<bool?> Insert(ClinicMoneyTransferViewModel model, int ClinicId, string ClinicUserId);
        Task<bool?> Edit(ClinicMoneyTransferViewModel model, int ClinicId, string ClinicUserId);
        /// <summary>
        /// Deletes by money transaction id. As with Insert and Edit, null is a third outcome beside
        /// true and false.
        /// </summary>
        Task<bool?> Delete(int ClinicMoneyTransactionId, int ClinicId, string ClinicUserId);
    }
}
