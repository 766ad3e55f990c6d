using ClinicModel.PatientSection.PatientBundleSection;
using HealthyPlusCore;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.PatientSection.PatientBundleSection;

public interface IPatientBundleService : IBaseBusinessService<PatientBundle, PatientBundleViewModel>
{
    Task<SearchResponseViewModel> Search(PatientBundleSearchModel model, int clinicId, string clinicUserId);
    
    /// <summary>
    /// خروجی فایل Excel گزارش پکیج‌های بیمار
    /// </summary>
    Task<string> ExportPatientBundleReport(PatientBundleSearchModel model, int clinicId, string clinicUserId, string lang);
    
    /// <summary>
    /// Takes a clinic only, with no user, so it can run without a signed-in user.
    /// </summary>
    Task SetExpiredBundles(int clinicId);
    
    /// <summary>
    /// اصلاح مجموع پرداختی‌های تخصیص یافته به پکیج بر اساس تعداد جلسه مصرف شده هر آیتم
    /// </summary>
    Task<object> FixPaymentAllocation(int patientBundleId, int clinicId, string clinicUserId);
}
