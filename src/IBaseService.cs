namespace ClinicService
{
    /// <summary>
    /// Marks the clinic services that the host resolves from dependency injection.
    /// </summary>
    public interface IBaseService
    {
    }
}
