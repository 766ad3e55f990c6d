namespace HealthyPlusModel.PatientSection
{
    /// <summary>
    /// A patient's cover under a company contract.
    /// </summary>
    public class PatientContract : BasicClinicUserTable
    {
        public int PatientContractId { get; set; }
        public int CompanyId { get; set; }
    }
}
