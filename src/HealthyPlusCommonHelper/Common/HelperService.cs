using System.Diagnostics;
using HealthyPlusCore.Models.NotificationSection;

namespace HealthyPlusCommonHelper.Common
{
    /// <summary>
    /// Push notifications to clinic users. No push server is part of this repository, so each
    /// notification is handed to the trace listeners the host configures, once per user.
    /// </summary>
    public static class HelperService
    {
        public static Task SendPushNotificationToMultipleUsers(PushNotificationViewModel pushNotification)
        {
            foreach (var userId in pushNotification.UserIds.Where(id => id != null).Distinct())
            {
                Trace.TraceInformation("Push to user {0}: {1} - {2} ({3})", userId, pushNotification.Title, pushNotification.Message, pushNotification.RedirectUrl);
            }
            return Task.CompletedTask;
        }
    }
}
