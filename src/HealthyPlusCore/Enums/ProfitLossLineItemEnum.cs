namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// A line of the profit and loss report, for its drill-down.
    /// </summary>
    public enum ProfitLossLineItemEnum
    {
        PATIENT_MONEY = 1,
        PATIENT_PACKAGE,
        PATIENT_BUNDLE,
        MANUAL_INCOME,
        RETURNED_PACKAGE,
        RETURNED_BUNDLE,
        RETURNED_OPERATION_RECEIPT,
        OPERATION_CONSUMABLES,
        SALES_BILL_CONSUMABLES,
        EXPENSES,
        DOCTOR_PAYMENTS,
        EXPENSE_PAYMENTS,
        MANUAL_EXPENSE,
    }
}
