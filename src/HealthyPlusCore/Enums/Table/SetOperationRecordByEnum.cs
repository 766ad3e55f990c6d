namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// How a booked operation was linked to its treatment record.
    /// </summary>
    public enum SetOperationRecordByEnum
    {
        SameDateAndDoctorAndPatientAndOperation = 1,
    }
}
