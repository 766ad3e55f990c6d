namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A group of sister clinics.
    /// </summary>
    public class ClinicGroup
    {
        public int ClinicGroupId { get; set; }
        public string Name { get; set; } = "";
    }
}
