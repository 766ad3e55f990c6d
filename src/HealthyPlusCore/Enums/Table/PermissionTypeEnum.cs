namespace HealthyPlusCore.Enums.Table
{
    /// <summary>
    /// What a permission allows within a part.
    /// </summary>
    public enum PermissionTypeEnum
    {
        /// <summary>
        /// Members after this one are numbered by position from 1. Inserting or reordering a member
        /// renumbers every member that follows, so new members go at the end.
        /// </summary>
        AD = 1,
        Access,
        Add,
        ChangeDate,
        ChangeFinancialProcessDate,
        ChangeTransactionDate,
        ClinicStockOutcomeUser,
        CommissionView,
        Delete,
        DiscountPermission,
        Edit,
        EditCreatedDate,
        FullMainAccount,
        HideExpensesTransations,
        PatientMoneyPackageBackDate,
        ResolveDeviceDailyLog,
        SeeUserAndTime,
        SetCreatedDate,
        Show,
        ShowPurchaseInvoiceTotalInfo,
        ShowStockTransferReceiver,
        ShowUserDetailsInExpenses,
        ShowUsers,
        SignReturnedDetails,
        Update,
        UpdateDateTime,
        UpdateNotification,
        UpdatePatient,
        View,
        ViewMainAccount,
        ViewPatientNumber,
        getPatients,
    }
}
