namespace HealthyPlusModel.PatientSection.PatientBundleSection
{
    public class PatientBundleItemTransfer : BasicClinicUserTable
    {
        public int PatientBundleItemTransferId { get; set; }
        public DateTime TransferDate { get; set; }
    }
}
