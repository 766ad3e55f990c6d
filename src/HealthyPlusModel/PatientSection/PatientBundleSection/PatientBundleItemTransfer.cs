using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicUserSection;

namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundleItemTransfer : BasicClinicUserTable
    {
        public int PatientBundleItemTransferId { get; set; }
        public DateTime TransferDate { get; set; }
        public int PatientBundleId { get; set; }
        public PatientBundle PatientBundle { get; set; } = null!;
        public int BundleItemId { get; set; }
        public BundleItem BundleItem { get; set; } = null!;
        /// <summary>The patient the sessions were transferred to.</summary>
        public int PatientId { get; set; }
        public double TransferValue { get; set; }
        public string? Notes { get; set; }
        public bool IsConsumed { get; set; }
        public bool IsLock { get; set; }
        public List<PatientBundleItemTransferConsuming> PatientBundleItemTransferConsuming { get; set; } = new();
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
    }
}
