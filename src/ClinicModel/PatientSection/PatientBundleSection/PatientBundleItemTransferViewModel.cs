/*
 * Records sessions of one bundle item moved to another patient. It keeps the bundle and item, the
 * receiving patient, the amount moved, the date, the branch and notes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Sessions of one bundle item moved to another patient.
    /// </summary>
    public class PatientBundleItemTransferViewModel : ICodeInterface
    {
        public int? PatientBundleItemTransferId { get; set; }
        public int? Code { get; set; }
        public int PatientBundleId { get; set; }
        public int BundleItemId { get; set; }
        public int PatientId { get; set; }
        /// <summary>
        /// TransferValue is a double, so it can hold fractional amounts such as 0.5.
        /// </summary>
        public double TransferValue { get; set; }
        public DateTime TransferDate { get; set; }
        public int ClinicBranchId { get; set; }
        public string? Notes { get; set; }
    }
}
