namespace HealthyPlusModel.ClinicUserSection
{
    public class ClinicUserRefreshToken
    {
        public int ClinicUserRefreshTokenId { get; set; }
    }
}
