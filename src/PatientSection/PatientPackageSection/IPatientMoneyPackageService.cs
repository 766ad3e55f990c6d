using ClinicModel.PatientSection;
using ClinicModel.PatientSection.PatientPackageSection;
using HealthyPlusCore;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;

namespace ClinicService.PatientSection.PatientPackageSection;

public interface IPatientMoneyPackageService : IBaseBusinessService<PatientMoneyPackage, PatientMoneyPackageViewModel>
{
    /// <summary>
    /// پرداخت با استفاده از پکیج پول کاربر
    /// </summary>
    Task<bool> PayWithPackage(PayWithPackageViewModel model, int clinicId, string clinicUserId);

    /// <summary>
    /// ویرایش پکیج پول کاربر با اعتبارسنجی موجودی
    /// </summary>
    Task<bool> EditPatientMoneyPackage(PatientMoneyPackageViewModel model, int clinicId, string clinicUserId);
    Task<SearchResponseViewModel> Search(PatientMoneyPackageSearchModel model, int clinicId, string clinicUserId);

    /// <summary>
    /// پرداخت بستانکاری از طریق پکیج پول بیمار
    /// </summary>
    Task<bool> PayBundleWithPackage(PayWithPackageViewModel model, int clinicId, string clinicUserId);

    /// <summary>
    /// حذف پرداخت بستانکاری از طریق پکیج پول بیمار
    /// </summary>
    /// <param name="id">شناسه PatientMoneyPackage</param>
    /// <param name="clinicId">شناسه کلینیک</param>
    /// <param name="clinicUserId">شناسه کاربر کلینیک</param>
    /// <returns>نتیجه حذف</returns>
    Task<bool> DeleteBundlePaymentWithPackage(int id, int clinicId, string clinicUserId);
}
