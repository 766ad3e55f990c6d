/*
 * Holds a titled notice for one clinic, typed by WarningRealTimeTypeEnum, with an active flag and
 * an optional start and end date. Unlike the other rows here, it does not derive from
 * BasicClinicUserTable.
 */
using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.RealTimeSection
{
    /// <summary>
    /// A notice shown to a clinic's users.
    /// </summary>
    public class WarningRealTime
    {
        public int WarningRealTimeId { get; set; }
        public WarningRealTimeTypeEnum WarningRealTimeTypeId { get; set; }
        public string WarningRealTimeTitle { get; set; } = "";
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int ClinicId { get; set; }
        public bool IsActive { get; set; }
    }
}
