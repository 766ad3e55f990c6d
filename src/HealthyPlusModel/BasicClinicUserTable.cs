using HealthyPlusCore.Interface;

namespace HealthyPlusModel
{
    /// <summary>
    /// A row owned by one clinic, numbered per clinic, with its audit fields.
    /// </summary>
    public abstract class BasicClinicUserTable : BaseMultiUserTable, IClinicInterface
    {
        public int ClinicId { get; set; }
        public int Code { get; set; }
    }
}
