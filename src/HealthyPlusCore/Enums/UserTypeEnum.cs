namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// Who created or changed a row.
    /// </summary>
    public enum UserTypeEnum
    {
        ClinicUser = 1,
        Clinic,
        ClinicManagement,
        Doctor,
        Patient,
        MainUser,
        System,
    }
}
