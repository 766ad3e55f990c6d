namespace HealthyPlusModel.OperationRecordSection
{
    /// <summary>
    /// A row of the older SP_OperationRecordStatistics* procedures, which have no TotalTransfer column (the columns of all versions).
    /// </summary>
    public class SP_OperationRecordStatisticsLegacy
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int Number { get; set; }
        public double TotalPrice { get; set; }
        public double TotalConsumable { get; set; }
        public double TotalPaid { get; set; }
        public double OverdueReceivables { get; set; }
        public double DoctorCost { get; set; }
        public double CenterCost { get; set; }
        public double TotalCash { get; set; }
        public double TotalPackage { get; set; }
        public double TotalBundle { get; set; }
    }
}
