/*
 * Declares prescription template operations, each scoped by clinic and user: text search, lookup
 * by id, insert-or-update, and soft delete.
 */
using ClinicModel.OperationRecordSection;

namespace ClinicService.OperationRecordSection.Prescription
{
    public interface IPrescriptionTemplateService
    {
        Task<List<PrescriptionTemplateViewModel>> Search(string q, int clinicId, string clinicUserId);
        /// <summary>
        /// The nullable result type allows a lookup to return no template for the given id.
        /// </summary>
        Task<PrescriptionTemplateViewModel?> GetById(int id, int clinicId, string clinicUserId);
        Task<PrescriptionTemplateViewModel> Upsert(
            PrescriptionTemplateViewModel model,
            int clinicId,
            string clinicUserId);
        Task<bool> SoftDelete(int id, int clinicId, string clinicUserId);
    }
}
