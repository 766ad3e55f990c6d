namespace HealthyPlusCore.Interface
{
    /// <summary>
    /// An entity that belongs to one clinic and is numbered per clinic.
    /// </summary>
    public interface IClinicInterface
    {
        int ClinicId { get; set; }
        int Code { get; set; }
    }
}
