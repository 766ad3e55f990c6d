using ClinicModel.PatientSection.PatientBundleSection;
using HealthyPlusCore;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.PatientSection.PatientBundleSection;

public interface IReturnedPatientBundleService
    : IBaseBusinessService<ReturnedPatientBundle, ReturnedPatientBundleViewModel>
{
        /// <summary>
        /// محاسبه مبلغ تسویه پکیج بر مبنای مصرف و پرداخت
        /// </summary>
        /// <param name="patientBundleId">شناسه پکیج بیمار</param>
        /// <param name="clinicId">شناسه کلینیک</param>
        /// <returns>پیش‌نمایش تسویه</returns>
        Task<PatientBundleSettlementPreviewModel?> GetSettlementPreview(
            int patientBundleId,
            int clinicId);
}
