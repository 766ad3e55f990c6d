/*
 * Defines the reading and editing of cosmetic procedure follow-up sheets; ignoreClinic lets View
 * reach an operation of any clinic.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;

namespace HealthyPlusCommonHelper.MedicalOperationSection.CosmeticSection
{
    /// <summary>
    /// Cosmetic procedure sheets, whoever the caller is.
    /// </summary>
    public interface IMP_CosmeticProcedureCommonHelper : IBaseCommonHelper
    {
        /// <summary>
        /// Returns null when no cosmetic procedure operation has this id.
        /// </summary>
        Task<object?> View(int id, int clinicId, bool ignoreClinic);
        Task Edit(MP_CosmeticProcedurePageModel model, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId);
    }
}
