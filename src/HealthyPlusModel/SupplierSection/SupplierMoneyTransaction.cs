namespace HealthyPlusModel.SupplierSection
{
    public class SupplierMoneyTransaction : BasicClinicUserTable
    {
        public int SupplierMoneyTransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
    }
}
