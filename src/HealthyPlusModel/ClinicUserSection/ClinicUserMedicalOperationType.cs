using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// A kind of medical operation sheet the clinic user works with.
    /// </summary>
    public class ClinicUserMedicalOperationType
    {
        public int ClinicUserMedicalOperationTypeId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public MedicalOperationTypeEnum MedicalOperationType { get; set; }
    }
}
