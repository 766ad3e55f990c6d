using ClinicModel.ClinicSection;
using HealthyPlusModel.ClinicSection;

namespace ClinicService.ClinicSection.Helper
{
    /// <summary>
    /// تسجيل حركة مالية في دفتر الخزينة (ClinicMoneyTransaction)
    /// </summary>
    public interface IMoneyTransactionHelper
    {
        /// <summary>
        /// يسجل الحركة في الدفتر ويرجع الحركة الواردة والحركة الصادرة معا في tuple
        /// </summary>
        Task<(ClinicMoneyTransaction from, ClinicMoneyTransaction to)?> InsertInClinicMoneyTransaction(
            ClinicMoneyTransferViewModel model,
            int ClinicId,
            string ClinicUserId);
    }
}
