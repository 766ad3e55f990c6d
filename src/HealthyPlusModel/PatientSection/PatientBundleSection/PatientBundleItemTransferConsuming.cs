namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Sessions the receiving patient has used out of a bundle item transfer on a treatment record.
    /// </summary>
    public class PatientBundleItemTransferConsuming : BasicClinicUserTable
    {
        public int PatientBundleItemTransferConsumingId { get; set; }
        public int PatientBundleItemTransferId { get; set; }
        public double Consuming { get; set; }
        public int OperationRecordId { get; set; }
        public PatientBundleItemTransfer PatientBundleItemTransfer { get; set; } = null!;
    }
}
