namespace HealthyPlusModel.PatientSection
{
    /// <summary>
    /// A line of a patient's contract, naming the company that pays it.
    /// </summary>
    public class PatientContractDetail : BasicClinicUserTable
    {
        public int PatientContractDetailId { get; set; }
        public int PatientContractId { get; set; }
        public int CompanyId { get; set; }
    }
}
