/*
 * Declares two per-bundle checks: one on bundle items and one on bundle status.
 */
namespace ClinicService.PatientSection.PatientBundleSection.Helper;

public interface IPatientBundleHelper
{
    Task CheckPatientBundleItem(int patientBundleId, int clinicId);
    Task ChangePatientBundleStatus(int patientBundleId, int clinicId);
}
