namespace ClinicService.MedicalOperationSection
{
    /// <summary>
    /// A follow-up sheet service: TEntity holds the sheet's details, TPageModel the sheet with its
    /// medical operation.
    /// </summary>
    public interface IBaseMedicalFollowupService<TEntity, TViewModel, TPageModel> : IBaseService
    {
        /// <summary>
        /// The sheet of the medical operation with this id; null when the clinic has no such
        /// operation of the service's type.
        /// </summary>
        Task<TPageModel?> GetById(int id, int clinicId, string clinicUserId);
    }
}
