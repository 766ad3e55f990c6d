namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordSearchModel
    {
        public int Skip { get; set; }
        public int Take { get; set; } = 20;
        public int? Code { get; set; }
        public int? PatientId { get; set; }
        public int? DoctorId { get; set; }
        public List<int>? OperationList { get; set; }
        public List<int>? OperationCategoryList { get; set; }
        public List<int>? ClinicBranchList { get; set; }
        public string? Notes { get; set; }
        public DateTime? OperationDateFrom { get; set; }
        public DateTime? OperationDateTo { get; set; }
        public bool? IsDoctorCase { get; set; }
        public bool? RelatedToTime { get; set; }
        /// <summary>Paid from money taken in another branch than the record's.</summary>
        public bool? DifferentBranches { get; set; }
        /// <summary>1 cash/visa, 2 money package, 3 bundle, 4 transferred bundle item, 5 bundle money as cash.</summary>
        public List<int>? PatientMoneyTypeList { get; set; }
    }
}
