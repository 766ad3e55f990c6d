/*
 * Carries one treatment record: its patient, doctor, optional nurse, operation, branch and device,
 * with its pricing and discount figures. Drug rows come as a list to save alongside a separate
 * list of row ids to remove, so an edit can send both. A record can draw sessions from a patient
 * bundle or from a transferred bundle item. It can also point to the booking line it was made
 * from.
 */
using ClinicModel.PatientSection.PatientBundleSection;
using HealthyPlusCore.Interface;

namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordViewModel : ICodeInterface
    {
        public int? OperationRecordId { get; set; }
        public int? Code { get; set; }
        public DateTime OperationDate { get; set; }
        public string? OperationTime { get; set; }
        /// <summary>
        /// EndDate is optional, while OperationDate always has a value.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public int PatientId { get; set; }
        public int DoctorId { get; set; }
        public int? NurseId { get; set; }
        public int OperationId { get; set; }
        public int ClinicBranchId { get; set; }
        public int? DeviceId { get; set; }
        /// <summary>
        /// Count is a non-nullable int, so it is zero unless the caller sets it.
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// All money amounts here are float, so sums carry binary rounding; for example, 0.1f +
        /// 0.2f is not exactly 0.3f.
        /// </summary>
        public float Cost { get; set; }
        public float Discount { get; set; }
        public float TotalCost { get; set; }
        public float FinalTotal { get; set; }
        public float? ItemDiscountPercentage { get; set; }
        public float? ItemDiscountValue { get; set; }
        public bool IsPercentge { get; set; }
        public int? OperationRecordDiscountReasonId { get; set; }
        public string? Notes { get; set; }
        public int? CompanyId { get; set; }
        public bool IsPaid { get; set; }
        public bool IsDoctorCase { get; set; }
        public List<OperationRecordDrugViewModel>? OperationRecordDrug { get; set; }
        /// <summary>Ids of the record's drug rows to remove on edit.</summary>
        public List<int>? OperationRecordDrug_Delete { get; set; }
        public int? DeviceLaserCount { get; set; }
        public int? DeviceTypeId { get; set; }
        public PatientBundleConsumingViewModel? PatientBundleConsuming { get; set; }
        public PatientBundleItemTransferConsumingViewModel? PatientBundleItemTransferConsuming { get; set; }
        /// <summary>The booking line the record was made from.</summary>
        public int? BookingOperationId { get; set; }
        /// <summary>
        /// LinkedBooking is typed as object and can hold any booking shape.
        /// </summary>
        public object? LinkedBooking { get; set; }
        /// <summary>Take the bundle's money as cash rather than as sessions.</summary>
        public bool ConvertMoneyToCash { get; set; }
        public bool RelatedToTime { get; set; }
        public int? PatientCompanyId { get; set; }
    }
}
