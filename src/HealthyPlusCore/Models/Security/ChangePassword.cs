namespace HealthyPlusCore.Models.Security
{
    public class ChangePassword
    {
    }
}
