namespace HealthyPlusCore.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// The same day at the given time of day (midnight when none is given); no date gives no date.
        /// </summary>
        public static DateTime? ChangeTime(this DateTime? date, int hours = 0, int minutes = 0, int seconds = 0, int milliseconds = 0)
        {
            if (date == null)
            {
                return null;
            }

            var value = date.Value;
            return new DateTime(value.Year, value.Month, value.Day, hours, minutes, seconds, milliseconds, value.Kind);
        }

        /// <summary>
        /// The same day at the given time of day.
        /// </summary>
        public static DateTime? ChangeTime(this DateTime date, int hours = 0, int minutes = 0, int seconds = 0, int milliseconds = 0)
        {
            return ((DateTime?)date).ChangeTime(hours, minutes, seconds, milliseconds);
        }

        /// <summary>
        /// The same day at midnight.
        /// </summary>
        public static DateTime ResetTime(this DateTime date)
        {
            return date.Date;
        }
    }
}
