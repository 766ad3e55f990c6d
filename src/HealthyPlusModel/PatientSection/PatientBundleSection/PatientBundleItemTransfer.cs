/*
 * Records a move of one bundle item's sessions from the bundle's patient to a receiving patient,
 * with a transfer date and a branch. The uses the receiver later makes of it are kept as child
 * rows. Bundle and item are reached through PatientBundleId and BundleItemId, each paired with its
 * navigation property.
 */
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Sessions of one bundle item moved from the bundle's patient to another patient.
    /// </summary>
    public class PatientBundleItemTransfer : BasicClinicUserTable
    {
        public int PatientBundleItemTransferId { get; set; }
        public DateTime TransferDate { get; set; }
        public int PatientBundleId { get; set; }
        public PatientBundle PatientBundle { get; set; } = null!;
        public int BundleItemId { get; set; }
        public BundleItem BundleItem { get; set; } = null!;
        /// <summary>The receiving patient.</summary>
        public int PatientId { get; set; }
        public Patient Patient { get; set; } = null!;
        /// <summary>
        /// The amount of the item moved, held as a double like the Consuming value of the use rows
        /// that draw on it.
        /// </summary>
        public double TransferValue { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch? ClinicBranch { get; set; }
        public bool IsLock { get; set; }
        public bool IsConsumed { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Each row names the operation record it was used on.
        /// </summary>
        public List<PatientBundleItemTransferConsuming> PatientBundleItemTransferConsuming { get; set; } = new();
        /// <summary>The patient the sessions were transferred to.</summary>
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
