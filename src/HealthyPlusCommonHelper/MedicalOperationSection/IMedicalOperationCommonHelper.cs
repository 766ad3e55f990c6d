/*
 * Declares the medical operation records and the generic follow-up sheet operations. TEntity is
 * the sheet table of one operation type and TPageModel is its page.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection;

namespace HealthyPlusCommonHelper.MedicalOperationSection
{
    /// <summary>
    /// The medical operation records of a clinic and the follow-up sheet of each, whoever the
    /// caller is (clinic, doctor, ...).
    /// </summary>
    public interface IMedicalOperationCommonHelper : IBaseCommonHelper
    {
        /// <summary>
        /// ignoreClinic drops the clinic filter, so matches from every clinic are counted and
        /// paged.
        /// </summary>
        Task<SearchResponseViewModel> Search(MedicalOperationSearchModel model, int clinicId, bool ignoreClinic);
        Task<SearchResponseViewModel> SuggestByTerm(SuggestSearchModel model, int clinicId);
        /// <summary>
        /// The result is either false or an object with count and hasRecords, depending on whether
        /// the type is known.
        /// </summary>
        Task<object> CheckPreviousMedicalOperation(int type, int patientId, int clinicId);
        Task<MedicalOperation> InsertMedicalOperation(MedicalOperation data, MedicalOperationTypeEnum type, UserTypeEnum userType, int clinicId, string userId);
        Task<MedicalOperation> EditMedicalOperation(MedicalOperationViewModel model, UserTypeEnum userType, int clinicId, string userId);
        /// <summary>
        /// Returns null when the id does not belong to an operation of the given type.
        /// </summary>
        Task<TPageModel?> GetFollowup<TEntity, TPageModel>(int medicalOperationId, MedicalOperationTypeEnum type, int clinicId, bool ignoreClinic)
            where TEntity : MedicalFollowupTable
            where TPageModel : class, IMedicalFollowupPageModel, new();
        /// <summary>
        /// There is no clinic parameter: the sheet is found only by medicalOperationId.
        /// </summary>
        Task EditFollowup<TEntity, TPageModel>(TPageModel model, int medicalOperationId, UserTypeEnum userType, string userId)
            where TEntity : MedicalFollowupTable, new();
    }
}
