using ClinicModel.PatientSection.PatientBundleSection;
using HealthyPlusCore;
using HealthyPlusCore.Models;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.PatientSection.PatientBundleSection;

public interface IPatientBundlePaymentService : IBaseBusinessService<PatientBundlePayment, PatientBundlePaymentViewModel>
{
    /// <summary>
    /// دریافت اطلاعات پرداخت بر اساس شناسه پکیج بیمار
    /// </summary>
    /// <param name="patientBundelId">شناسه پکیج بیمار</param>
    /// <param name="clinicId">شناسه کلینیک</param>
    /// <param name="clinicUserId">شناسه کاربر کلینیک</param>
    /// <returns>لیست اطلاعات پرداخت</returns>
    Task<object> GetByPatientBundelId(int patientBundelId, int clinicId, string clinicUserId);
    
    /// <summary>
    /// دریافت اطلاعات تسویه حساب پکیج با پکیج حساب کاربری بر اساس شناسه پکیج بیمار
    /// </summary>
    /// <param name="patientBundelId">شناسه پکیج بیمار</param>
    /// <param name="clinicId">شناسه کلینیک</param>
    /// <param name="clinicUserId">شناسه کاربر کلینیک</param>
    /// <returns>لیست اطلاعات تسویه حساب پکیج</returns>
    Task<object> GetByPatientBundelPackageId(int patientBundelId, int clinicId, string clinicUserId);
}
