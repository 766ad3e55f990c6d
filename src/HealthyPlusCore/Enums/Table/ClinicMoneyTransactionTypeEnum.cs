namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// What a cash book entry is for; entries a user records by hand are <see cref="User"/> (0).
    /// </summary>
    public enum ClinicMoneyTransactionTypeEnum
    {
        User = 0,
        Patient,
        BuyPackage,
        ReturnedPatientMoneyPackage,
        A9_ReturnedPatientMoneyPackage,
        Bundle,
        PatientBundle,
        NoFundCollecting,
        CompanyPaymentToClinic,
        ReturnedOperationRecordReceipt,
        DoctorExpense,
        Expense,
        ExpenseLoyaltyRedemption,
        SupplierMoneyTransaction,
        Other,
        AccountTransfer,
        Appointment,
        Fees,
        Income,
        Outcome,
    }
}
