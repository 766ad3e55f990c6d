namespace HealthyPlusCore.Models.ClinicSection.ClinicConfig
{
    /// <summary>
    /// The clinic's general settings (the JSON of its General ClinicConfig row).
    /// </summary>
    public class GeneralConfig
    {
        /// <summary>The hour the clinic's business day starts; entries before it count for the day before.</summary>
        public int ClinicDayStartHour { get; set; }
        public bool? EnableSettlementBetweenBranches { get; set; }
        public List<int>? ProfitLossExpenseCategoryIds { get; set; }
    }
}
