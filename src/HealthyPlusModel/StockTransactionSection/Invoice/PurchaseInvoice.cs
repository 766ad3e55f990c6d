namespace HealthyPlusModel.StockTransactionSection.Invoice
{
    public class PurchaseInvoice : BasicClinicUserTable
    {
        public int PurchaseInvoiceId { get; set; }
        public DateTime ReleaseDate { get; set; }
    }
}
