namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// The head and totals of an operation record receipt.
    /// </summary>
    public class OperationRecordReceiptModel
    {
        public string ClinicName { get; set; } = "";
        public string? ClinicLogoBase64 { get; set; }
        public string PatientName { get; set; } = "";
        public string DoctorName { get; set; } = "";
        public string OperationDate { get; set; } = "";
        public float Total { get; set; }
        public float Discount { get; set; }
        public float Paid { get; set; }
    }
}
