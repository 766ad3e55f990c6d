namespace HealthyPlusModel.PatientSection
{
    public class PatientMoneyTransaction : BasicClinicUserTable
    {
        public int PatientMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
