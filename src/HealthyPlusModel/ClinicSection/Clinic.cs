namespace HealthyPlusModel.ClinicSection
{
    public class Clinic
    {
        public int ClinicId { get; set; }
    }
}
