namespace ClinicModel.PatientSection.Lookup
{
    /// <summary>
    /// Which companies the balance summary keeps: all, those owing the clinic (Credit: balance above
    /// zero) or those in credit with it (Debit: balance below zero).
    /// </summary>
    public enum CompanySummaryTypeEnum
    {
        AllXByZero = 0,
        Credit,
        Debit,
    }
}
