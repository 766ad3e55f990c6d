/*
 * Defines the reading and editing of laser follow-up sheets; ignoreClinic lets View reach an
 * operation of any clinic.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;

namespace HealthyPlusCommonHelper.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// Laser sheets, whoever the caller is.
    /// </summary>
    public interface IMP_LaserCommonHelper : IBaseCommonHelper
    {
        /// <summary>
        /// Returns null when no laser operation has this id.
        /// </summary>
        Task<object?> View(int id, int clinicId, bool ignoreClinic);
        Task Edit(MP_LaserPageModel model, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId);
    }
}
