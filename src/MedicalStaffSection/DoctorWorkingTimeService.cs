/*
 * Serves paged, clinic-scoped lookups of doctor working-time rows, each flattened with its
 * doctor's name, on top of a shared generic base service that supplies the context, mapper and
 * error logging. GetAll is blocked, so callers go through Search, which counts the filtered rows
 * before fetching one page.
 */
using AutoMapper;
using ClinicModel.MedicalStaffSection;
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicModel;

namespace ClinicService.MedicalStaffSection;

public  class DoctorWorkingTimeService : BaseBusinessService<DoctorWorkingTime , DoctorWorkingTimeViewModel >, IDoctorWorkingTimeService 
{    
    public DoctorWorkingTimeService(HealthyPlusContext db, Chronicle.Services.IExternalApiLoggingService externalLogService, IMapper mapper, Chronicle.Services.IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper,errorLogger, httpContextAccessor) { }
    
    public override Task<List<ClinicModel.MedicalStaffSection.DoctorWorkingTimeViewModel>> GetAll(int clinicId,string clinicUserId)
    {
        // Throwing here means an unbounded listing is never run; callers page through Search
        // instead.
        throw new Exception("you're not allowed to call this function");
    }

    public async Task<SearchResponseViewModel> Search(DoctorWorkingTimeSearchModel model, int clinicId,string clinicUserId)
    {
        try
        {
            // A null DoctorId matches every doctor in the clinic, and ordering by Code descending
            // fixes the row order that Skip and Take page through.
            var qurey =  db.DoctorWorkingTimes.Include(s=>s.Doctor).Where(s => s.ClinicId == clinicId && ( model.DoctorId == null ||s.DoctorId == model.DoctorId)).AsNoTracking().OrderByDescending(s => s.Code);
            var result = new SearchResponseViewModel();
            // Total is counted before paging, so with 45 matches and Take 20 it stays 45 while
            // Data holds at most 20 rows.
            result.Total = await qurey.CountAsync();
            result.Data = await qurey.Select(s => new { 
                s.DoctorWorkingTimeId,
                s.DoctorId,
                s.DayOfWeek,
                s.StartTime,
                s.EndTime,
                s.Code,
                DoctorName = s.Doctor == null ? null : s.Doctor.Name
            })
            .Skip(model.Skip).Take(model.Take).ToListAsync();
            return result;
        }
        catch (Exception ex)
        {
            await base.LogError(ex, (object)model);
            // Failures are logged with the search model and reach the caller as a null response
            // rather than an exception.
            return null;
        }
    }
}
