namespace ClinicModel.DrugSection
{
    public class DrugSearchModel
    {
        public string? DrugName { get; set; }
        public string? Barcode { get; set; }
        public int? Code { get; set; }
        public int? DrugCategoryId { get; set; }
        public int? DrugCompanyId { get; set; }
        /// <summary>Searches the clinics related to the user as well as the caller's own.</summary>
        public bool ShowSisterCLinicData { get; set; }
        /// <summary>Limits the result to these clinics; empty means no limit.</summary>
        public List<int> ClinicList { get; set; } = new();
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
    }
}
