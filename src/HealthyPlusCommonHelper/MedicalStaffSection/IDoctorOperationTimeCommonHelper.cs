namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    public interface IDoctorOperationTimeCommonHelper
    {
        /// <summary>
        /// The minutes the doctor takes for the operation: the doctor's own time before the time
        /// for any doctor, the operation's time before its category's; 0 when none is set.
        /// </summary>
        Task<int> CalculateDoctorOperationTime(int operationId, int doctorId, int clinicId);
    }
}
