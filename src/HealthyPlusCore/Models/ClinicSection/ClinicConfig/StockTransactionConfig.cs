namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The StockTransaction settings block of a clinic.
    /// </summary>
    public class StockTransactionConfig
    {
        public bool EnableBarcode { get; set; }
        /// <summary>The length every drug barcode must have; none means any length.</summary>
        public int? BarcodeLength { get; set; }
        /// <summary>How many days after a purchase invoice it may still be returned; none means returns are off.</summary>
        public int? DaysAllowedReturns { get; set; }
        /// <summary>Lets a transfer take more of a drug than its store holds.</summary>
        public bool EnableOverdraftForStockTransfer { get; set; }
    }
}
