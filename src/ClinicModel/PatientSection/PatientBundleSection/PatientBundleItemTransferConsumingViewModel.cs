namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// The transferred bundle item a treatment record takes its sessions from.
    /// </summary>
    public class PatientBundleItemTransferConsumingViewModel
    {
        public int? PatientBundleItemTransferConsumingId { get; set; }
        public int PatientBundleItemTransferId { get; set; }
        public double Consuming { get; set; }
    }
}
