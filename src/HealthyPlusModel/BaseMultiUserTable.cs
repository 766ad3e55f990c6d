using HealthyPlusCore.Enums;
using HealthyPlusModel.Interface;

namespace HealthyPlusModel
{
    /// <summary>
    /// Audit fields of a row that clinic users, doctors, patients or the system may create.
    /// </summary>
    public abstract class BaseMultiUserTable : IUserOperationInterface
    {
        public string CreatedId { get; set; } = "";
        public DateTime CreatedDate { get; set; }
        public UserTypeEnum CreatedByType { get; set; }
        public string? ModifiedId { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public UserTypeEnum? ModifiedByType { get; set; }
    }
}
