namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A room of a clinic branch (only the members the booking section uses).
    /// </summary>
    public class ClinicRoom
    {
        public int ClinicRoomId { get; set; }
        public int ClinicId { get; set; }
        public int ClinicBranchId { get; set; }
        public string Name { get; set; } = "";
    }
}
