namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// A transfer between two stores of the clinic, or a request to send goods to another clinic.
    /// </summary>
    public enum TransferTypeEnum
    {
        Transfer = 1,
        ExternalRequest,
    }
}
