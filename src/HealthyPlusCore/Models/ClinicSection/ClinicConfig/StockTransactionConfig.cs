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
    }
}
