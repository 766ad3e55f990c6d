/*
 * Stores and lists free-text notes on a patient, scoped to one clinic. Insert checks the input,
 * confirms the patient belongs to the calling clinic, takes a code from NextCode, saves the note
 * and maps it back to a view model. GetByPatientId returns that clinic's notes for a patient. Both
 * methods log exceptions through LogError and return null, so a caller cannot tell bad input, a
 * patient from another clinic, or an error apart.
 */
using AutoMapper;
using ClinicModel.PatientSection;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection;
using Chronicle.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.PatientSection
{
    public class PatientNoteService : BaseBusinessService<PatientNote, PatientNoteViewModel>, IPatientNoteService
    {
        public PatientNoteService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        public override async Task<PatientNoteViewModel> Insert(PatientNoteViewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // A missing patient id or a blank note is rejected before any database query.
                if (model.PatientId <= 0 || string.IsNullOrWhiteSpace(model.Note))
                {
                    return null;
                }
                // Stops a note from being attached to a patient of another clinic.
                if (!await db.Patients.AnyAsync(p => p.PatientId == model.PatientId && p.ClinicId == clinicId))
                {
                    return null;
                }
                // The note text is trimmed, the code is drawn per clinic, and the creation time is
                // in UTC.
                var data = new PatientNote()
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

                await db.PatientNotes.AddAsync(data);
                await db.SaveChangesAsync();
                // The model is mapped from the saved entity, so it includes values set during the
                // save.
                return Mapper.Map<PatientNoteViewModel>(data);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<List<PatientNoteViewModel>> GetByPatientId(int patientId, int clinicId)
        {
            try
            {
                // Sorting descending on IsPinned puts pinned notes first, then newest first within
                // each group; Created and Modified are loaded for mapping.
                var notes = await db.PatientNotes
                    .Include(s => s.Created)
                    .Include(s => s.Modified)
                    .Where(s => s.ClinicId == clinicId && s.PatientId == patientId)
                    .OrderByDescending(s => s.IsPinned)
                    .ThenByDescending(s => s.CreatedDate)
                    .AsNoTracking()
                    .ToListAsync();
                return Mapper.Map<List<PatientNoteViewModel>>(notes);
            }
            catch (Exception ex)
            {
                await LogError(ex, patientId);
                // A patient with no notes gives an empty list; null means the query failed.
                return null;
            }
        }
    }
}
