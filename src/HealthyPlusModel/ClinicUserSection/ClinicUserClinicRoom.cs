using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.ClinicUserSection
{
    /// <summary>
    /// Gives a clinic user access to a clinic room; a link marked IsDeleted no longer counts.
    /// </summary>
    public class ClinicUserClinicRoom
    {
        public int ClinicUserClinicRoomId { get; set; }
        public string ClinicUserId { get; set; } = "";
        public int ClinicRoomId { get; set; }
        public ClinicRoom ClinicRoom { get; set; } = null!;
        public bool IsDeleted { get; set; }
    }
}
