namespace HealthyPlusModel.PatientSection
{
    /// <summary>
    /// A file kept on a patient's record (named by IPatientFileService, which nothing implements yet).
    /// </summary>
    public class PatientFile : BasicClinicUserTable
    {
        public int PatientFileId { get; set; }
        public int PatientId { get; set; }
        public string? Name { get; set; }
        public int? OperationRecordId { get; set; }
    }
}
