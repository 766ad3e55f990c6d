namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A room of one clinic branch.
    /// </summary>
    public class ClinicRoom
    {
        public int ClinicRoomId { get; set; }
        public int ClinicId { get; set; }
        public int Code { get; set; }
        public string Name { get; set; } = "";
        public int ClinicBranchId { get; set; }
    }
}
