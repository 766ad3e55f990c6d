namespace HealthyPlusModel.ClinicSection
{
    public class ClinicMoneyTransaction : BasicClinicUserTable
    {
        public int ClinicMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
