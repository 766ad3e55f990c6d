/*
 * Serves a clinic's medicine doses. Reads filter on the clinicId argument, order by Dose and
 * project straight into MedicineDoseViewModel without change tracking. Insert maps a view model to
 * a MedicineDose entity, stamps it with clinic, creator and UTC time, and saves it. Each method
 * catches any exception, logs it through LogError and returns null, so callers must treat null as
 * failure, not as an empty result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Chronicle.Services;
using HealthyPlusModel;
using HealthyPlusModel.MedicineSection;
using HealthyPlusModel.MedicalStaffSection;
using ClinicModel.MedicineSection;

namespace ClinicService.MedicineSection;

public class MedicineDoseService : BaseBusinessService<MedicineDose, MedicineDoseViewModel>, IMedicineDoseService
{
    public MedicineDoseService(
        HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor) { }

    public override async Task<List<MedicineDoseViewModel>> GetAll(int clinicId, string clinicUserId)
    {
        try
        {
            // The projection runs in the query, so only these three columns are read. A clinic
            // with no doses yields an empty list, not null.
            return await db.MedicineDoses
                .Where(x => x.ClinicId == clinicId)
                .OrderBy(x => x.Dose)
                .Select(x => new MedicineDoseViewModel
                {
                    MedicineDoseId = x.MedicineDoseId,
                    Code = x.Code,
                    Dose = x.Dose
                })
                .AsNoTracking()
                .ToListAsync();
        }
        catch (Exception ex)
        {
            await LogError(ex, new { clinicId });
            return null;
        }
    }

    public async Task<List<MedicineDoseViewModel>> Search(string q, int clinicId, string clinicUserId)
    {
        try
        {
            // Trimming first means a whitespace-only term counts as empty, so the filter below is
            // skipped and the clinic's first 50 doses come back.
            q = q?.Trim();

            var query = db.MedicineDoses.Where(x => x.ClinicId == clinicId);

            if (!string.IsNullOrEmpty(q))
            {
                query = query.Where(x => x.Dose.Contains(q));
            }

            // The cap of 50 applies after ordering, so a broad term returns the 50 alphabetically
            // first matches.
            return await query
                .OrderBy(x => x.Dose)
                .Take(50)
                .Select(x => new MedicineDoseViewModel
                {
                    MedicineDoseId = x.MedicineDoseId,
                    Code = x.Code,
                    Dose = x.Dose
                })
                .AsNoTracking()
                .ToListAsync();
        }
        catch (Exception ex)
        {
            await LogError(ex, new { q });
            return null;
        }
    }

    public override async Task<MedicineDoseViewModel> Insert(MedicineDoseViewModel model, int clinicId, string clinicUserId)
    {
        try
        {
            // Get the first active DoctorUser of the clinic
            var doctorUserId = await db.DoctorUsers
                .Where(d => d.ClinicId == clinicId && !d.IsDeleted)
                .OrderBy(d => d.DoctorId)
                .Select(d => d.Id)
                .FirstOrDefaultAsync();

            // With no such doctor the dose is not saved and null is returned, the same value a
            // failure gives, so the caller cannot tell the two apart.
            if (string.IsNullOrEmpty(doctorUserId))
            {
                return null;
            }

            var data = Mapper.Map<MedicineDose>(model);

            // Only a null Code falls back to NextCode. An empty string from the caller is stored
            // as it is.
            data.Code = model.Code ?? await NextCode(clinicId);
            data.ClinicId = clinicId;
            data.CreatedId = doctorUserId;
            data.CreatedDate = DateTime.UtcNow;

            await db.MedicineDoses.AddAsync(data);
            await db.SaveChangesAsync();

            // Mapping from the saved entity gives the caller the Code that was actually stored,
            // including one that came from NextCode.
            return Mapper.Map<MedicineDoseViewModel>(data);
        }
        catch (Exception ex)
        {
            await LogError(ex, model);
            return null;
        }
    }
}
