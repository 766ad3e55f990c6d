namespace ClinicModel.PatientSection.PatientBundleSection
{
    /// <summary>
    /// The bundle item a treatment record takes its sessions from.
    /// </summary>
    public class PatientBundleConsumingViewModel
    {
        public int? PatientBundleConsumingId { get; set; }
        public int PatientBundleId { get; set; }
        public int BundleItemId { get; set; }
        public double Consuming { get; set; }
    }
}
