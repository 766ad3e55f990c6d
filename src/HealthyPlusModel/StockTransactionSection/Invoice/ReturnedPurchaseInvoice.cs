namespace HealthyPlusModel.StockTransactionSection.Invoice
{
    public class ReturnedPurchaseInvoice : BasicClinicUserTable
    {
        public int ReturnedPurchaseInvoiceId { get; set; }
        public DateTime ReleaseDate { get; set; }
    }
}
