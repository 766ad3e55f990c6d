/*
 * Declares reception note operations: the base business service plus a lookup of notes by patient,
 * scoped only by clinic.
 */
using ClinicModel.PatientSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.PatientSection;

namespace ClinicService.PatientSection;

public interface IReceptionNoteService : IBaseBusinessService<ReceptionNote, ReceptionNoteViewModel>
{
    Task<List<ReceptionNoteViewModel>> GetByPatientId(int patientId, int clinicId);
}
