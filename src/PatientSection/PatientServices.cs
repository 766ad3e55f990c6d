/*
 * Provides two services for the patient section, both built on the shared generic business
 * service. The visa-type service adds nothing of its own. The reception-note service replaces
 * insertion with a checked version and adds a per-patient listing. Both of its methods catch every
 * exception, log it and return null, so null covers both rejected input and failure.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.PatientSection
{
    public class PatientVisaTypeService(
        HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor
    ) : BaseBusinessService<PatientVisaType, PatientVisaTypeViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), IPatientVisaTypeService
    {
    }

    public class ReceptionNoteService(
        HealthyPlusContext db,
        IExternalApiLoggingService externalLogService,
        IMapper mapper,
        IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor
    ) : BaseBusinessService<ReceptionNote, ReceptionNoteViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), IReceptionNoteService
    {
        public override async Task<ReceptionNoteViewModel?> Insert(
            ReceptionNoteViewModel model,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                // A missing patient id or a note that is blank after whitespace returns null
                // without logging anything.
                if (model.PatientId <= 0 || string.IsNullOrWhiteSpace(model.Note))
                    return null;

                // Scopes the insert to the caller's clinic: a patient from another clinic gives
                // null, just like a patient that does not exist.
                var patientBelongsToClinic = await db.Patients.AnyAsync(
                    p => p.PatientId == model.PatientId && p.ClinicId == clinicId);

                if (!patientBelongsToClinic)
                    return null;

                var data = new ReceptionNote
                {
                    PatientId = model.PatientId,
                    Note = model.Note.Trim(),
                    Color = model.Color,
                    IsPinned = model.IsPinned,
                    Code = await NextCode(clinicId),
                    ClinicId = clinicId,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow
                };

                await db.ReceptionNotes.AddAsync(data);
                await db.SaveChangesAsync();

                return Mapper.Map<ReceptionNoteViewModel>(data);
            }
            catch (Exception ex)
            {
                // The incoming model is logged with the exception, so the rejected input can be
                // inspected later.
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<List<ReceptionNoteViewModel>?> GetByPatientId(int patientId, int clinicId)
        {
            try
            {
                // The read-only query loads the creating and modifying users for mapping. Sorting
                // by IsPinned descending puts true before false, so pinned notes come first, then
                // the newest within each group.
                var datas = await db.ReceptionNotes
                    .AsNoTracking()
                    .Include(s => s.Created)
                    .Include(s => s.Modified)
                    .Where(s => s.ClinicId == clinicId && s.PatientId == patientId)
                    .OrderByDescending(s => s.IsPinned)
                    .ThenByDescending(s => s.CreatedDate)
                    .ToListAsync();

                // A patient with no notes yields an empty list; null here means a query failure
                // was logged.
                return Mapper.Map<List<ReceptionNoteViewModel>>(datas);
            }
            catch (Exception ex)
            {
                await LogError(ex, patientId);
                return null;
            }
        }
    }
}
