namespace ClinicModel.PatientSection.Lookup
{
    public class CompanySummarySearchModel
    {
        /// <summary>One company only; unset gives the page of all companies that Type keeps.</summary>
        public int? CompanyId { get; set; }
        public CompanySummaryTypeEnum Type { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
