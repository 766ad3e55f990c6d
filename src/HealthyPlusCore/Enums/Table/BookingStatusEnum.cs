namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// The fixed booking statuses; the BookingStatuses rows carry the same ids.
    /// </summary>
    public enum BookingStatusEnum
    {
        Booked = 1,
        Confirmed,
        Done,
        NoShow,
        Canceled,
        Delegated,
    }
}
