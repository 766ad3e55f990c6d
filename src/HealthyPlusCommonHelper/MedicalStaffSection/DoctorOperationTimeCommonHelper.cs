/*
 * Works out the minutes a doctor needs for an operation from the clinic's time settings. It first
 * reads the operation's category, then takes the best-ranked row among those for this doctor or
 * any doctor, naming the operation or its category.
 */
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    public class DoctorOperationTimeCommonHelper : BaseCommonHelper, IDoctorOperationTimeCommonHelper
    {
        public DoctorOperationTimeCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<int> CalculateDoctorOperationTime(int operationId, int doctorId, int clinicId)
        {
            var categoryId = await db.Operations
                .Where(s => s.ClinicId == clinicId && s.OperationId == operationId)
                .Select(s => s.OperationCategoryId)
                .FirstOrDefaultAsync();

            // false sorts before true, so any row for this doctor beats one for any doctor, even
            // if that one names the operation. A doctor row by category (30) against an any-doctor
            // row for the operation (45) gives 30.
            var time = await db.DoctorOperationTimes
                .Where(s => s.ClinicId == clinicId
                            && (s.DoctorId == doctorId || s.DoctorId == null)
                            && (s.OperationId == operationId || (s.OperationId == null && categoryId != null && s.OperationCategoryId == categoryId)))
                .OrderBy(s => s.DoctorId == null)
                .ThenBy(s => s.OperationId == null)
                .Select(s => (int?)s.TimePerMinute)
                .FirstOrDefaultAsync();

            return time ?? 0;
        }
    }
}
