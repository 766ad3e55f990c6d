namespace HealthyPlusCore.Helpers
{
    public interface IUserInterfaceService
    {
        Task Check(int clinicId);
    }
}
