using HealthyPlusCore.Interface;

namespace HealthyPlusCore.Models.OperationSection
{
    public class OperationViewModel : ICodeInterface
    {
        public int? OperationId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public int? OperationCategoryId { get; set; }
        public int? OperationTypeId { get; set; }
        public float Cost { get; set; }
        public bool IsActive { get; set; }
        public bool RelatedToTime { get; set; }
        public bool ShowToPatient { get; set; }
        public string? Color { get; set; }
        public string? BookingInstructions { get; set; }
        public List<OperationDrugViewModel>? OperationDrug { get; set; }
        /// <summary>Ids of the operation's drug rows that an edit removes.</summary>
        public List<int>? OperationDrug_Delete { get; set; }
        /// <summary>The branches that offer the operation; an edit replaces the whole set.</summary>
        public List<int>? ClinicBranchOperationList { get; set; }
    }
}
