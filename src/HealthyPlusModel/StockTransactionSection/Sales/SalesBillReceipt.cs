namespace HealthyPlusModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A payment made against a sales bill.
    /// </summary>
    public class SalesBillReceipt : BasicClinicUserTable
    {
        public int SalesBillReceiptId { get; set; }
        public int SalesBillId { get; set; }
        public SalesBill SalesBill { get; set; } = null!;
        public float Paid { get; set; }
        public int? PatientMoneyTransactionId { get; set; }
        /// <summary>Set when the payment came from a company paying for its patients.</summary>
        public int? CompanyMoneyTransactionId { get; set; }
        /// <summary>Set when the payment was taken from the patient's money package.</summary>
        public int? PatientMoneyPackageId { get; set; }
        public int? CompanyId { get; set; }
    }
}
