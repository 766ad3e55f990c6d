/*
 * Declares prescription drug operations: the base business service for PrescriptionDrug and its
 * view model, plus a free-text search scoped by clinic and user.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCore;
using HealthyPlusModel.OperationRecordSection.Prescription;

namespace ClinicService.OperationRecordSection.Prescription;

public interface IPrescriptionDrugService : IBaseBusinessService<PrescriptionDrug, PrescriptionDrugViewModel>
{
    Task<List<PrescriptionDrugViewModel>> Search(string q, int clinicId, string clinicUserId);
}
