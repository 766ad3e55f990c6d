namespace ClinicModel.DeviceSection
{
    public class DeviceDailyLogDashboardModel
    {
        /// <summary>The day to show; today (UTC) when empty.</summary>
        public DateTime? LogDate { get; set; }
    }
}
