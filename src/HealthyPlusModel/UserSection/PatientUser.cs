using HealthyPlusModel.PatientSection;

namespace HealthyPlusModel.UserSection
{
    /// <summary>
    /// A patient's own sign-in account.
    /// </summary>
    public class PatientUser
    {
        public string Id { get; set; } = "";
        public int PatientId { get; set; }
        public Patient Patient { get; set; } = null!;
    }
}
