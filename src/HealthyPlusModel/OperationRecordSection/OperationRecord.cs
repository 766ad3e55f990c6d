/*
 * Models one treatment record: an operation that a doctor performed on a patient in a clinic
 * branch, with its count, price, discounts and totals. Scalar ids sit beside navigation properties
 * for the same rows. The required navigations stay null until they are set or loaded, while the
 * collections start empty. Payments hang off the record as receipts, the drugs and consumables it
 * used are child lists, and the bundle consumption links tie it back to the patient's bundles.
 */
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusCore.Enums;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace HealthyPlusModel.OperationRecordSection
{
    public class OperationRecord : BasicClinicUserTable
    {
        public int OperationRecordId { get; set; }
        public DateTime OperationDate { get; set; }
        public int PatientId { get; set; }
        public int DoctorId { get; set; }
        public int OperationId { get; set; }
        public float FinalTotal { get; set; }

        /// <summary>
        /// These required navigations are null-forgiven, so on a new instance they read null until
        /// they are assigned or loaded along with the record.
        /// </summary>
        public Operation Operation { get; set; } = null!;
        public Patient Patient { get; set; } = null!;
        public int Count { get; set; }
        /// <summary>The price of one; the daily receipt replaces it in memory by the line total.</summary>
        public float Cost { get; set; }
        public int ClinicBranchId { get; set; }
        public ClinicBranch ClinicBranch { get; set; } = null!;
        public string? Notes { get; set; }
        /// <summary>
        /// The collections start as empty lists, so a new record can be added to or looped over
        /// without a null check.
        /// </summary>
        public List<OperationRecordConsumable> OperationRecordConsumable { get; set; } = new();
        /// <summary>The company the treatment was charged to when it was recorded.</summary>
        public int? CompanyId { get; set; }
        public bool IsPaid { get; set; }
        /// <summary>
        /// Each receipt is one payment against this record; IsPaid is stored separately and is not
        /// worked out here from the receipts.
        /// </summary>
        public List<OperationRecordReceipt> OperationRecordReceipt { get; set; } = new();
        public List<DeviceLaser> DeviceLaser { get; set; } = new();
        /// <summary>The patient is the doctor's own case: the doctor's ratio applies, else the center's.</summary>
        public bool IsDoctorCase { get; set; }
        public bool IsReturned { get; set; }
        /// <summary>The doctor's share of the record and how it was worked out.</summary>
        public float DoctorCost { get; set; }
        /// <summary>
        /// Nullable, so a record may carry no calculation method.
        /// </summary>
        public CalculationMethodDoctorRatioEnum? CalculationMethodDoctorRatio { get; set; }
        // OperationRecordSection
        public string? OperationTime { get; set; }
        /// <summary>Set when a time-based treatment (Operation.RelatedToTime) has ended.</summary>
        public DateTime? EndDate { get; set; }
        public float Discount { get; set; }
        public float TotalCost { get; set; }
        public float ItemDiscountPercentage { get; set; }
        public float ItemDiscountValue { get; set; }
        public bool IsPercentge { get; set; }
        public int? OperationRecordDiscountReasonId { get; set; }
        public Doctor? Doctor { get; set; }
        public int? NurseId { get; set; }
        public Nurse? Nurse { get; set; }
        public int? DeviceId { get; set; }
        public Device? Device { get; set; }
        public Clinic Clinic { get; set; } = null!;
        public ClinicUser? Created { get; set; }
        public ClinicUser? Modified { get; set; }
        public List<PatientFile> PatientFile { get; set; } = new();
        public List<OperationRecordDrug> OperationRecordDrug { get; set; } = new();
        public BookingOperation? BookingOperation { get; set; }
        /// <summary>
        /// These match consumption rows that carry this record's OperationRecordId; each is null
        /// when none is set or loaded.
        /// </summary>
        public PatientBundleConsuming? PatientBundleConsuming { get; set; }
        public PatientBundleItemTransferConsuming? PatientBundleItemTransferConsuming { get; set; }
    }
}
