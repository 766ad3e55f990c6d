namespace HealthyPlusCore.Models.NotificationSection
{
    /// <summary>
    /// A push notification to some users, opening RedirectUrl when tapped.
    /// </summary>
    public class PushNotificationViewModel
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public bool IsAutoRedirect { get; set; }
        public List<int?> UserIds { get; set; } = new();
        public string? RedirectUrl { get; set; }
    }
}
