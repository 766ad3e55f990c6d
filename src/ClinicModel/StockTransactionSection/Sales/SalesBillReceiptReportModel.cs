namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// A receipt of a reported bill, with where its money came from.
    /// </summary>
    public class SalesBillReceiptReportModel
    {
        public float Paid { get; set; }
        public int? PatientMoneyTransactionId { get; set; }
        public int? PatientMoneyPackageId { get; set; }
        public int? CompanyMoneyTransactionId { get; set; }
    }
}
