using HealthyPlusModel.OperationRecordSection;

namespace HealthyPlusModel.PatientSection
{
    public class Patient : BasicClinicUserTable
    {
        public int PatientId { get; set; }
        public string? FullName { get; set; }
        public string? FirstName { get; set; }
        public string? SecondName { get; set; }
        public string? ThirdName { get; set; }
        public string? FourthName { get; set; }
        public string? Mobile { get; set; }
        public string? Mobile2 { get; set; }
        public int? PatientClassificationId { get; set; }

        public List<OperationRecord> OperationRecord { get; set; } = new();
    }
}
