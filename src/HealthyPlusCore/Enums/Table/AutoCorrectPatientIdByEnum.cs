namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// How a booking without a patient was matched to one.
    /// </summary>
    public enum AutoCorrectPatientIdByEnum
    {
        CloseMatchWithPrimaryPhone = 1,
        CloseMatchWithSecondaryPhone,
        CloseMatchWithName,
    }
}
