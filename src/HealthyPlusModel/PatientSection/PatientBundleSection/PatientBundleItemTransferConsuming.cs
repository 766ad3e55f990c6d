namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// Sessions of a transferred bundle item used up on a treatment record.
    /// </summary>
    public class PatientBundleItemTransferConsuming : BasicClinicUserTable
    {
        public int PatientBundleItemTransferConsumingId { get; set; }
        public int PatientBundleItemTransferId { get; set; }
        public PatientBundleItemTransfer PatientBundleItemTransfer { get; set; } = null!;
        public int? OperationRecordId { get; set; }
        public double Consuming { get; set; }
    }
}
