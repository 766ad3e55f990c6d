namespace HealthyPlusCore.Enums.Table
{
    public enum WarningRealTimeTypeEnum
    {
        /// <summary>
        /// Numbering starts at 1, so the default 0 is no member.
        /// </summary>
        VersionUpdate = 1,
    }
}
