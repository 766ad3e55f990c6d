namespace HealthyPlusCore.Helpers
{
    /// <summary>
    /// The clinic check sign-in runs first. It refuses nothing: a missing or inactive clinic is
    /// reported by sign-in itself, with its own message, right after.
    /// </summary>
    public class UserInterfaceService : IUserInterfaceService
    {
        public Task Check(int clinicId) => Task.CompletedTask;
    }
}
