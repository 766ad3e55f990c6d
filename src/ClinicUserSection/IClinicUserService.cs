using ClinicModel.ClinicUserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;

namespace ClinicService.ClinicUserSection
{
    /// <summary>
    /// Most checks here take clinicId, but GetAllPermissions, GetUserConfig and SisterClinic take
    /// only the user id.
    /// </summary>
    public interface IClinicUserService : IBaseService
    {
        Task<IsValidUserModel> IsValidUser(string username, string password);
        Task<int> SaveRefreshToken(ClinicUserRefreshToken refresh);/// رجع رقم الفرع اللي تم الدخول منه
        Task<ClinicUserRefreshToken> GetRefreshToken(string token);
        /// <summary>
        /// Removes by token string alone, with no clinic or user id.
        /// </summary>
        Task<int> RemoveRefreshToken(string token);
        Task<int> ChangePassword(ChangePassword model, int clinicId, string userId);
        /// <summary>
        /// A permission is checked for the part and permission type together, within one clinic.
        /// </summary>
        Task<bool> CheckPermission(string id, int clinicId, PartTypeEnum partType, PermissionTypeEnum permissionType);
        /// <summary>
        /// Edit rights also depend on the record's date, not only on the part.
        /// </summary>
        Task<bool> CanEditAsync(string id, int clinicId, PartTypeEnum partType, DateTime recordDate);
        /// <summary>
        /// Takes no clinic id, so the result is not limited to one clinic.
        /// </summary>
        Task<object> GetAllPermissions(string id);
        Task<List<ClinicUserModuleViewModel>> GetMenu(int clinicId, string userId);
        Task<object> GetUserConfig(string clinicUserId);
        Task<bool> UpdatePhoto(UpdateUserPhotoModel model, int clinicId, string userId);
        /// <summary>
        /// Scoped by user only, so the result does not vary by clinic.
        /// </summary>
        Task<List<MedicalOperationTypeEnum>> GetClinicUserMedicalOperationType(string userId);
        Task<object> SisterClinic(string userId);

        /// <summary>
        /// الحصول على معرّف الدكتور المقيد للمستخدم، أو null إذا لم يكن مقيداً
        /// </summary>
        Task<int?> GetRestrictedDoctorIdAsync(string clinicUserId);

        /// <summary>
        /// هل يحق لهذا المستخدم الوصول لسلوك دكتور معيّن؟
        /// إذا كان مقيداً → فقط لدكتوره. إذا غير مقيد → يسمح دائماً.
        /// </summary>
        Task<bool> ValidateDoctorAccessAsync(string clinicUserId, int clinicId, int doctorId);

        /// <summary>
        /// بحث عن المستخدمين (الأطباء) بالاسم أو الرقم أو الهاتف
        /// </summary>
        /// <param name="term">نص البحث</param>
        /// <param name="includeIds">معرّفات المستخدمين الواجب إضافتها للنتائج بغض النظر عن شرط الاسم</param>
        /// <param name="clinicId">معرّف العيادة</param>
        Task<object> SearchByTerm(string term, string includeIds, int clinicId);
    }
}
