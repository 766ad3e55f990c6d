namespace ClinicModel.ClinicSection
{
    /// <summary>
    /// Money moved from one locker to another; on edit, the ids of the two entries it made.
    /// </summary>
    public class ClinicMoneyTransferViewModel
    {
        public int ClinicBranchId { get; set; }
        public int ClinicLockerFrom { get; set; }
        public int ClinicLockerTo { get; set; }
        public float Amount { get; set; }
        public DateTime TransactionDate { get; set; }
        public string? Notes { get; set; }
        public int ClinicMoneyTransactionFromId { get; set; }
        public int ClinicMoneyTransactionToId { get; set; }
    }
}
