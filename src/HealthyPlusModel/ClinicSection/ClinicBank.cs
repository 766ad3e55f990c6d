namespace HealthyPlusModel.ClinicSection
{
    /// <summary>
    /// A bank account of the clinic.
    /// </summary>
    public class ClinicBank : BasicClinicUserTable
    {
        public int ClinicBankId { get; set; }
        public string BankName { get; set; } = "";
        public string? AccountOwnerName { get; set; }
    }
}
