/*
 * Sales bill header implementing ICodeInterface: store, branch and patient, optional doctor,
 * company and patient-company ids, release and optional due dates, float Total and Discount, and
 * the sold lines.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StockTransactionSection.Sales
{
    public class SalesBillViewModel : ICodeInterface
    {
        public int? SalesBillId { get; set; }
        public int? Code { get; set; }
        public int ClinicStockId { get; set; }
        public int ClinicBranchId { get; set; }
        public int PatientId { get; set; }
        public int? DoctorId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Notes { get; set; }
        public float Total { get; set; }
        public float Discount { get; set; }
        public int? CompanyId { get; set; }
        public int? PatientCompanyId { get; set; }
        /// <summary>The patient's name, as the bill is shown; never written back.</summary>
        public string? Patient { get; set; }
        /// <summary>
        /// Starts as an empty list, so it reads as zero lines rather than null unless null is
        /// assigned; the list below has no default and may be null.
        /// </summary>
        public List<SalesBillItemViewModel> SalesBillItem { get; set; } = new();
        public List<int>? SalesBillItem_Delete { get; set; }
    }
}
