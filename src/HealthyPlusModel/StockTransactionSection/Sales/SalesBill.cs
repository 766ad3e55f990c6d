/*
 * Records a sale of stock items to a patient at a clinic branch, taken from a clinic stock and
 * optionally linked to a doctor. It holds a total, a discount, a paid flag, a due date and notes.
 * Its lines, consumables, receipts and returns hang off it as lists.
 */
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.MedicalStaffSection;

namespace HealthyPlusModel.StockTransactionSection.Sales
{
    public class SalesBill : BasicClinicUserTable
    {
        public int SalesBillId { get; set; }
        public DateTime ReleaseDate { get; set; }
        public Clinic Clinic { get; set; } = null!;
        public int PatientId { get; set; }
        public Patient Patient { get; set; } = null!;
        public ICollection<SalesBillReceipt> SalesBillReceipt { get; set; } = new List<SalesBillReceipt>();
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public string? Notes { get; set; }
        public List<SalesBillConsumable> SalesBillConsumable { get; set; } = new();
        public float Total { get; set; }
        public float Discount { get; set; }
        /// <summary>
        /// Stored on the row rather than worked out here from the receipts' Paid amounts.
        /// </summary>
        public bool IsPaid { get; set; }
        /// <summary>The company the bill was charged to when it was released.</summary>
        public int? CompanyId { get; set; }
        public DateTime? DueDate { get; set; }
        public int ClinicStockId { get; set; }
        public ClinicStock ClinicStock { get; set; } = null!;
        public int? DoctorId { get; set; }
        public Doctor? Doctor { get; set; }
        public List<SalesBillItem> SalesBillItem { get; set; } = new();
        public List<ReturnedSalesBill> ReturnedSalesBill { get; set; } = new();
    }
}
