namespace HealthyPlusModel.MedicalOperationSection
{
    /// <summary>
    /// The details of one medical operation, kept in a table of the operation's type.
    /// </summary>
    public abstract class MedicalFollowupTable : BaseMultiUserTable
    {
        public int MedicalOperationId { get; set; }
    }
}
