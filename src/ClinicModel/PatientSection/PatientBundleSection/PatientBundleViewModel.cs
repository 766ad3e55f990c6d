/*
 * Holds one bundle sold to a patient: the bundle, the patient and branch, the purchase date, an
 * optional expiry date, the total price and notes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// A bundle sold to a patient.
    /// </summary>
    public class PatientBundleViewModel : ICodeInterface
    {
        public int? PatientBundleId { get; set; }
        public int? Code { get; set; }
        public int BundleId { get; set; }
        public int PatientId { get; set; }
        public int ClinicBranchId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// TotalPrice is a double, while the bundle payment amounts are floats.
        /// </summary>
        public double TotalPrice { get; set; }
        public string? Notes { get; set; }
    }
}
