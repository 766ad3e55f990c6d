namespace ClinicModel.StockTransactionSection.Sales
{
    /// <summary>
    /// One bill of the sales report: what was sold net of returns, its cost at the units' cost,
    /// what was paid, and its drug lines.
    /// </summary>
    public class SalesBillReportModel
    {
        public int Id { get; set; }
        public int Code { get; set; }
        public DateTime ReleaseDate { get; set; }
        public int PatientId { get; set; }
        public int PatientCode { get; set; }
        public string? PatientName { get; set; }
        public int? DoctorId { get; set; }
        public string? DoctorName { get; set; }
        public string? StockName { get; set; }
        public string? Notes { get; set; }
        public bool IsPaid { get; set; }
        public float TotalSales { get; set; }
        public float TotalCost { get; set; }
        public float TotalPaid { get; set; }
        public float ClinicNet { get; set; }
        public float OverDueReceivables { get; set; }
        public string PaymentStatus { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>The bill's receipts drawn from a money package.</summary>
        public int OperationWithPackageQuantity { get; set; }
        public decimal OperationPackageCreditAmount { get; set; }
        public List<SalesBillReceiptReportModel> SalesBillReceiptList { get; set; } = new();
        public List<SalesBillItemLineReportModel> Items { get; set; } = new();
    }
}
