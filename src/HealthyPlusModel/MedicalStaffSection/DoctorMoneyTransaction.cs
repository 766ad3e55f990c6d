namespace HealthyPlusModel.MedicalStaffSection
{
    public class DoctorMoneyTransaction : BasicClinicUserTable
    {
        public int DoctorMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
