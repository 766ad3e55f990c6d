/*
 * Records one payment toward a patient bundle that was drawn from the patient's money package.
 * Paid is the amount taken, linked to the bundle by PatientBundleId and to the package by
 * PatientMoneyPackageId.
 */
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Part of a patient bundle's price paid from the patient's money package.
    /// </summary>
    public class PatientBundlePatientPackage : BasicClinicUserTable
    {
        public int PatientBundlePatientPackageId { get; set; }
        public int PatientBundleId { get; set; }
        public int PatientMoneyPackageId { get; set; }
        public PatientMoneyPackage PatientMoneyPackage { get; set; } = null!;
        public float Paid { get; set; }
        public string? Notes { get; set; }
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
