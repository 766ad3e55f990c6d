using ClinicModel.PatientSection.PatientBundleSection;
using HealthyPlusCore;
using HealthyPlusCore.Models;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.PatientSection.PatientBundleSection;

public interface IPatientBundleItemTransferService : IBaseBusinessService<PatientBundleItemTransfer, PatientBundleItemTransferViewModel>
{
    /// <summary>
    /// دریافت یک جلسه (Transfer) بر اساس شناسه پکیج بیمار و شناسه آیتم پکیج
    /// </summary>
    /// <param name="patientBundelId">شناسه پکیج بیمار</param>
    /// <param name="bundleItemId">شناسه آیتم پکیج</param>
    /// <param name="clinicId">شناسه کلینیک</param>
    /// <param name="clinicUserId">شناسه کاربر کلینیک</param>
    /// <returns>اطلاعات جلسه یا null در صورت عدم وجود</returns>
    Task<object?> GetByPatientBundelItemId(int patientBundelId, int bundleItemId, int clinicId, string clinicUserId);
    /// <summary>
    /// Standard paged search, scoped by clinic and user.
    /// </summary>
    Task<SearchResponseViewModel> Search(PatientBundleItemTransferSearchModel model, int clinicId, string clinicUserId);
}
