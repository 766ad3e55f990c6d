using HealthyPlusModel.DrugSection;

namespace HealthyPlusModel.OperationSection
{
    /// <summary>
    /// A drug an operation consumes: Count of the drug's unit DrugUnitId.
    /// </summary>
    public class OperationDrug : BasicClinicUserTable
    {
        public int OperationDrugId { get; set; }
        public int OperationId { get; set; }
        public Operation Operation { get; set; } = null!;
        public int DrugId { get; set; }
        public Drug Drug { get; set; } = null!;
        public int DrugUnitId { get; set; }
        public float Count { get; set; }
        public bool IsActive { get; set; }
    }
}
