namespace HealthyPlusPost.SMMControl
{
    public class SMMControlQrCodeResult
    {
        public SMMControlLinkState State { get; set; }
        /// <summary>
        /// The pairing QR as a base64 PNG, while the instance waits for a scan.
        /// </summary>
        public string? QrCodeBase64 { get; set; }
        /// <summary>
        /// The provider's explanation when it refused or has no QR.
        /// </summary>
        public string? Message { get; set; }
    }
}
