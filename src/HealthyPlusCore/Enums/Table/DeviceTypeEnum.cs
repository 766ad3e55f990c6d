namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// Numbering starts at 1, so the default 0 is no member.
    /// </summary>
    public enum DeviceTypeEnum
    {
        Laser = 1,
    }
}
