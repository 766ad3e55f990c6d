/*
 * Provides doctor operation-time lookups and a filtered, paged search over one clinic's doctor
 * operation-time records. The time calculations go to the injected common helper, either once for
 * a single operation or summed over a list. The search queries the base service's database context
 * directly. Each method except GetAll catches its own exceptions, logs them with the inputs
 * through the base LogError, and returns null instead of throwing; GetAll always throws.
 */
using AutoMapper;
using Chronicle.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicModel.MedicalStaffSection;
using HealthyPlusCommonHelper.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationSection;
using System.Linq.Expressions;

namespace ClinicService.MedicalStaffSection
{
    public class DoctorOperationTimeService : BaseBusinessService<DoctorOperationTime, DoctorOperationTimeViewModel>, IDoctorOperationTimeService
    {
        /// <summary>
        /// Set once in the constructor and used by both CalculateDoctorOperationTime overloads.
        /// </summary>
        private IDoctorOperationTimeCommonHelper _doctorOperationTimeCommonHelper;
        public DoctorOperationTimeService(HealthyPlusContext db
            , IExternalApiLoggingService externalLogService
            , IMapper mapper
            , IDoctorOperationTimeCommonHelper doctorOperationTimeCommonHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {

            _doctorOperationTimeCommonHelper = doctorOperationTimeCommonHelper;
        }

        /// <summary>
        /// Adds up the helper's minutes for each operation id in turn. For example, ids [4, 7] with
        /// helper results 30 and 45 give 75. An empty list returns 0, not null, and a duplicate id
        /// adds its time twice.
        /// </summary>
        public async Task<int?> CalculateDoctorOperationTime(List<int> operationList, int doctorId, int clinicId, string clinicUserId)
        {
            try
            {
                var operationTime = 0;

                foreach (var operationItem in operationList)
                {
                    operationTime += await _doctorOperationTimeCommonHelper.CalculateDoctorOperationTime(operationItem, doctorId, clinicId);
                }

                return operationTime;
            }
            catch (Exception exception)
            {
                // If any helper call fails, the partial sum is dropped and null is returned. The
                // logged payload holds the list and doctor but not the clinic.
                await LogError(exception, new { operationList, doctorId });
                return null;
            }
        }
        /// <summary>
        /// Returns the helper's value for one operation unchanged, or null if the helper throws.
        /// </summary>
        public async Task<int?> CalculateDoctorOperationTime(int operationId, int doctorId, int clinicId, string clinicUserId)
        {
            try
            {
                var operationTime = await _doctorOperationTimeCommonHelper.CalculateDoctorOperationTime(operationId, doctorId, clinicId);

                return operationTime;
            }
            catch (Exception exception)
            {
                await LogError(exception, new { operationId, doctorId });
                return null;
            }
        }

        public override Task<List<DoctorOperationTimeViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            // Blocks the inherited unfiltered listing, so callers must go through Search to read
            // these records.
            throw new Exception("you're not allowed to call this function");
        }
        public async Task<SearchResponseViewModel> Search(DoctorOperationTimeSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // A null DoctorId, OperationId or OperationCategoryId in the model means that
                // filter is skipped. The clinic filter is always applied. The query is read-only,
                // so tracking is turned off.
                var query = db.DoctorOperationTimes.Include(p => p.Doctor)
                                                   .Include(p => p.Operation)
                                                   .Include(p => p.OperationCategory).AsNoTracking()
                                                   .Where(x => x.ClinicId == clinicId &&
                                                               (model.DoctorId == null || x.DoctorId == model.DoctorId) &&
                                                               (model.OperationId == null || x.OperationId == model.OperationId) &&
                                                               (model.OperationCategoryId == null || x.OperationCategoryId == model.OperationCategoryId))
                                                   .OrderByDescending(s => s.Code);
                var res = new SearchResponseViewModel();
                // The count runs before Skip/Take, so Total covers all matches. For example, 53
                // matches with Take 20 give Total 53 and at most 20 rows in Data.
                res.Total = await query.CountAsync();
                // Projects anonymous rows in descending Code order. A related name becomes null
                // when the doctor, operation or category is missing.
                res.Data = await query.Select(s => new
                {
                    s.DoctorOperationTimeId,
                    s.DoctorId,
                    s.OperationId,
                    s.TimePerMinute,
                    s.Code,
                    s.OperationCategoryId,
                    DoctorName = s.Doctor == null ? null : s.Doctor.Name,
                    OperationName = s.Operation == null ? null : s.Operation.Name,
                    OperationCategoryName = s.OperationCategory == null ? null : s.OperationCategory.Name
                })
                                     .Skip(model.Skip)
                                     .Take(model.Take)
                                     .ToListAsync();
                return res;
            }
            catch (Exception exception)
            {
                // A failed search returns null, not an empty response, so callers must check for
                // it.
                await LogError(exception, model);
                return null;
            }
        }
    }
}
