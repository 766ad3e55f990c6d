/*
 * A drug as added or edited: flags, optional category and company, its units, and on edit the unit
 * ids to remove.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.DrugSection
{
    public class DrugViewModel : ICodeInterface
    {
        public int? DrugId { get; set; }
        public int? Code { get; set; }
        public string Name { get; set; } = "";
        public string? Barcode { get; set; }
        public bool IsActive { get; set; }
        public bool IsLock { get; set; }
        public bool HasExpirationDate { get; set; }
        public int? DrugCategoryId { get; set; }
        public int? DrugCompanyId { get; set; }
        /// <summary>
        /// Both unit lists start as null, unlike the list properties that default to empty in the
        /// other models.
        /// </summary>
        public List<DrugUnitViewModel>? DrugUnit { get; set; }
        /// <summary>Ids of the drug's units that an edit removes.</summary>
        public List<int>? DrugUnit_Delete { get; set; }
    }
}
