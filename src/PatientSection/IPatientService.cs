using ClinicModel.PatientSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel.PatientSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.PatientSection;

public interface IPatientService : IBaseBusinessService<Patient, PatientViewModel>
{
    /// <summary>
    /// Takes no user id, so the search is scoped by clinic only.
    /// </summary>
    Task<object> Search(PatientSearchModel model, int clinicId);
    Task<object> PatientSummary(int patientId, int clinicId, string clinicUserId);
    /// <summary>
    /// Overload of the id-based summary that takes a search model for filtered summaries.
    /// </summary>
    Task<object> PatientSummary(PatientSummarySearchModel model, int clinicId, string clinicUserId);
    Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId);
    /// <summary>
    /// Credential setup, password change and user deletion are separate calls, so a patient login
    /// can be removed while the patient record stays.
    /// </summary>
    Task<bool> SetLoginCreditional(SetPatientLoginCreditional model, int clinicId, string clinicUserId);
    Task<bool> ChangePassword(ChangePatientLoginCreditional model, int clinicId, string clinicUserId);
    Task<bool> DeletePatientUser(int patientId, int clinicId, string clinicUserId);
    /// <summary>
    /// جستجوی بیماران غیرفعال بر اساس تاریخ آخرین تراکنش
    /// بیمارانی که آخرین تراکنش آن‌ها قبل از StartDate است
    /// فقط بیمارانی که TransactionRecordStatus = Normal دارند
    /// </summary>
    Task<SearchResponseViewModel?> InactivePatient(InactivePatientSearchModel model, int clinicId, string clinicUserId);
    
    /// <summary>
    /// خروجی فایل Excel لیست بیماران غیرفعال
    /// </summary>
    Task<string> ExportInactivePatientReport(InactivePatientSearchModel model, int clinicId, string clinicUserId, string lang);
    
    /// <summary>
    /// ثبت گروهی بیماران از فایل Excel
    /// </summary>
    Task<bool> InsertList(List<PatientViewModel> list, int clinicId, string clinicUserId);
}
