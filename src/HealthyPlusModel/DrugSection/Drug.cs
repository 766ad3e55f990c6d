/*
 * A drug of a clinic, with its name, an optional barcode, active, lock and expiry flags, an
 * optional category and company, and the units it is counted and priced in.
 */
using HealthyPlusModel.ClinicSection;

namespace HealthyPlusModel.DrugSection
{
    public class Drug : BasicClinicUserTable
    {
        public int DrugId { get; set; }
        public string Name { get; set; } = "";
        public string? Barcode { get; set; }
        public bool IsActive { get; set; }
        public bool IsLock { get; set; }
        public bool HasExpirationDate { get; set; }
        public int? DrugCategoryId { get; set; }
        public DrugCategory? DrugCategory { get; set; }
        public int? DrugCompanyId { get; set; }
        public DrugCompany? DrugCompany { get; set; }
        public Clinic Clinic { get; set; } = null!;
        /// <summary>
        /// Starts as an empty list, so it is never null on a new Drug.
        /// </summary>
        public ICollection<DrugUnit> DrugUnit { get; set; } = new List<DrugUnit>();
    }
}
