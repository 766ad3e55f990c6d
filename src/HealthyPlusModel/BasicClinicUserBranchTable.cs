namespace HealthyPlusModel
{
    /// <summary>
    /// A clinic row that also belongs to one of the clinic's branches.
    /// </summary>
    public abstract class BasicClinicUserBranchTable : BasicClinicUserTable
    {
        public int? ClinicBranchId { get; set; }
    }
}
