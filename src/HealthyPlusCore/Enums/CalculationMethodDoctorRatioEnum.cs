namespace HealthyPlusCore.Enums
{
    /// <summary>
    /// How a treatment record's doctor share was worked out.
    /// </summary>
    public enum CalculationMethodDoctorRatioEnum
    {
        /// <summary>A percentage of what was paid, less consumables.</summary>
        DoctorShare = 1,
        /// <summary>The laser pulses used, at the doctor's pulse price and ratio.</summary>
        NumberOfOutputPulses,
    }
}
