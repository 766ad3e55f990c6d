/*
 * Declares patient note operations: the base business service plus a lookup of notes by patient,
 * scoped only by clinic.
 */
using ClinicModel.PatientSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.PatientSection;

namespace ClinicService.PatientSection;

public interface IPatientNoteService : IBaseBusinessService<PatientNote, PatientNoteViewModel>
{
    Task<List<PatientNoteViewModel>> GetByPatientId(int patientId, int clinicId);
}
