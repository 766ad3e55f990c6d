namespace ClinicModel.OperationRecordSection
{
    /// <summary>
    /// One row of the treatment records Excel report.
    /// </summary>
    public class OperationRecordReportModel
    {
        /// <summary>عادى (normal), مدفوع مقدماً (paid from a money package) or عرض (bundle).</summary>
        public string Type { get; set; } = "";
        public string PaymentStatus { get; set; } = "";
        public bool IsPaid { get; set; }
        public double ClinicTotal { get; set; }
        public double DoctorCost { get; set; }
        public double TotalConsumable { get; set; }
        public string OperationRecordDrugsString { get; set; } = "";
        public string? OperationName { get; set; }
        public int PlusesOut { get; set; }
        public string? OperationCategoryName { get; set; }
        public double TotalPaid { get; set; }
        public string? DoctorName { get; set; }
        public int? PatientCode { get; set; }
        public string? PatientName { get; set; }
        public string? PatientPhone { get; set; }
        public DateTime OperationDate { get; set; }
        public string? OperationTime { get; set; }
    }
}
