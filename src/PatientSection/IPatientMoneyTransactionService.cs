using ClinicModel.PatientSection;
using HealthyPlusCore;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel.PatientSection;

namespace ClinicService.PatientSection;

public interface IPatientMoneyTransactionService : IBaseBusinessService<PatientMoneyTransaction, PatientMoneyTransactionViewModel>
{
    Task<SearchResponseViewModel> Search(PatientMoneyTransactionSearchModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// ثبت دریافت پول از بیمار (افزایش مانده گردش مالی بیمار و Confirm کردن تراکنش)
    /// </summary>
    Task<bool> PayMoney(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// ثبت برگشت پول به بیمار (کاهش مانده گردش مالی بیمار و Confirm کردن تراکنش)
    /// </summary>
    Task<bool> Refund(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId);
    /// <summary>
    /// ویرایش تراکنش پرداخت پول بیمار و اعمال اختلاف در مانده گردش مالی
    /// </summary>
    /// <returns>null یعنی تراکنش پیدا نشد، true یعنی موفق، false یعنی خطا</returns>
    Task<bool?> EditPayMoney(PatientMoneyTransactionViewModel model, int clinicId, string clinicUserId);
}
