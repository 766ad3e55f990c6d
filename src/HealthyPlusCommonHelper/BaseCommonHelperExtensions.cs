using HealthyPlusModel.Interface;

namespace HealthyPlusCommonHelper
{
    /// <summary>
    /// The extension forms of the shared helpers.
    /// </summary>
    public static class BaseCommonHelperExtensions
    {
        /// <summary>
        /// Widens a date range to whole business days that start at dayStartHour: from the start
        /// hour of the first day to just before the start hour of the day after the last.
        /// </summary>
        public static (DateTime? From, DateTime? To) ToBusinessDayRange(this DateTime? from, DateTime? to, int dayStartHour)
        {
            return (from?.Date.AddHours(dayStartHour), to?.Date.AddDays(1).AddHours(dayStartHour).AddTicks(-1));
        }

        /// <summary>
        /// Sets the two modification audit fields: who (clinicUserId) and when (now, UTC).
        /// </summary>
        public static T Set2M<T>(this T row, string clinicUserId) where T : IUserOperationInterface
        {
            row.ModifiedId = clinicUserId;
            row.ModifiedDate = DateTime.UtcNow;
            return row;
        }
    }
}
