/*
 * Manages the weekly time slots in which a doctor receives medical representatives, always scoped
 * to one clinic. Slots are read and written per doctor: GetByDoctor returns them as view models,
 * and SaveDoctorTimes replaces a doctor's whole set in one transaction. Separate queries list a
 * clinic's active doctors, and ToggleDoctorAcceptsRepVisits sets the per-doctor flag that decides
 * which doctors appear in the accepting list. Failures are passed to LogError and reported as null
 * or false rather than thrown, except for GetAll, which always throws.
 */
#nullable disable
using AutoMapper;
using Chronicle.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using HealthyPlusModel;
using HealthyPlusModel.MedicalRepSection;
using HealthyPlusModel.MedicalStaffSection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.MedicalRepSection
{
    public class DoctorRepVisitTimeService : BaseBusinessService<DoctorRepVisitTime, ClinicModel.MedicalRepSection.DoctorRepVisitTimeViewModel>, IDoctorRepVisitTimeService
    {
        public DoctorRepVisitTimeService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        // Override GetAll to throw exception - we don't want to use GetAll without doctor
        public override Task<List<ClinicModel.MedicalRepSection.DoctorRepVisitTimeViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public async Task<List<ClinicModel.MedicalRepSection.DoctorRepVisitTimeViewModel>> GetByDoctor(int doctorId, int clinicId, string clinicUserId)
        {
            try
            {
                // Include loads the Doctor navigation so DoctorName can be filled after mapping;
                // the query runs untracked because the results are only read.
                var q1 = await db.DoctorRepVisitTimes.AsNoTracking()
                    .Include(s => s.Doctor)
                    .Where(s => s.ClinicId == clinicId && s.DoctorId == doctorId)
                    .ToListAsync();

                return q1.Select(s =>
                {
                    var item = Mapper.Map<ClinicModel.MedicalRepSection.DoctorRepVisitTimeViewModel>(s);
                    item.DoctorName = s.Doctor?.Name;
                    // The entity stores System.DayOfWeek while the view model carries an int, so
                    // Sunday becomes 0 and Saturday 6.
                    item.DayOfWeek = (int)s.DayOfWeek;
                    return item;
                }).ToList();
            }
            catch (Exception ex)
            {
                await LogError(ex, doctorId);
                return null;
            }
        }

        public async Task<bool> SaveDoctorTimes(int doctorId, List<ClinicModel.MedicalRepSection.DoctorRepVisitTimeViewModel> times, int clinicId, string clinicUserId)
        {
            // Removals and inserts are held in one transaction, so a failure on any new slot
            // leaves the doctor's previous schedule in place.
            var transaction = db.Database.BeginTransaction();
            try
            {
                // Delete existing times for this doctor
                var existingTimes = await db.DoctorRepVisitTimes
                    .Where(s => s.ClinicId == clinicId && s.DoctorId == doctorId)
                    .ToListAsync();
                
                // The delete-then-insert order makes the incoming list the doctor's complete
                // schedule; an empty list clears all slots, and a null list throws in the loop and
                // goes to rollback.
                db.DoctorRepVisitTimes.RemoveRange(existingTimes);

                // Add new times
                var nextCode = await NextCode(clinicId);
                var ind = 0;
                foreach (var timeModel in times)
                {
                    var time = Mapper.Map<DoctorRepVisitTime>(timeModel);
                    time.DoctorId = doctorId;
                    time.ClinicId = clinicId;
                    time.CreatedId = clinicUserId;
                    time.CreatedDate = DateTime.UtcNow;
                    // Codes are consecutive from the value NextCode returned once before the loop;
                    // for example, a base of 40 and three slots give codes 40, 41 and 42.
                    time.Code = nextCode + ind;
                    time.DayOfWeek = (DayOfWeek)timeModel.DayOfWeek;
                    
                    await db.DoctorRepVisitTimes.AddAsync(time);
                    ind++;
                }

                // Every removal and insert is written in this single save, and it becomes
                // permanent only when the commit succeeds.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, times);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public async Task<List<object>> GetDoctorsAcceptingVisits(int clinicId, string clinicUserId)
        {
            try
            {
                // The projection runs in the query, so only these three columns are fetched;
                // Cast<object> is needed because the anonymous type can't appear in the method's
                // return type.
                return await db.Doctors
                    .Where(s => s.ClinicId == clinicId && s.IsActive && s.AcceptsRepVisits)
                    .OrderBy(s => s.Name)
                    .Select(s => new
                    {
                        s.DoctorId,
                        s.Name,
                        s.Code
                    })
                    .AsNoTracking()
                    .Cast<object>()
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, clinicId);
                return null;
            }
        }

        public async Task<List<object>> GetDoctorsForSettings(int clinicId, string clinicUserId)
        {
            try
            {
                // Unlike the accepting list, this includes every active doctor along with the
                // AcceptsRepVisits flag, so the current setting can be shown.
                return await db.Doctors
                    .Where(s => s.ClinicId == clinicId && s.IsActive)
                    .OrderBy(s => s.Name)
                    .Select(s => new
                    {
                        s.DoctorId,
                        s.Name,
                        s.Code,
                        s.AcceptsRepVisits
                    })
                    .AsNoTracking()
                    .Cast<object>()
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, clinicId);
                return null;
            }
        }

        public async Task<bool> ToggleDoctorAcceptsRepVisits(int doctorId, bool accepts, int clinicId, string clinicUserId)
        {
            try
            {
                // The doctor is loaded tracked, so the property changes below are persisted by
                // SaveChangesAsync; matching on the clinic too keeps one clinic from changing
                // another's doctor.
                var doctor = await db.Doctors.FirstOrDefaultAsync(s => s.DoctorId == doctorId && s.ClinicId == clinicId);
                // A missing doctor returns false, the same result a save failure gives.
                if (doctor == null) return false;

                doctor.AcceptsRepVisits = accepts;
                doctor.ModifiedId = clinicUserId;
                doctor.ModifiedDate = DateTime.UtcNow;

                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, doctorId);
                return false;
            }
        }
    }
}
