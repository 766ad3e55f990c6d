/*
 * Manages a clinic's reusable prescription templates, each a named list of medicine items. Search
 * returns template headers with empty item lists. GetById loads one active template with its
 * ordered items and the names of linked medicines, doses and catalog drugs. Upsert validates the
 * input, creates or updates the header and replaces all items inside one transaction, then reads
 * the result back through GetById. SoftDelete clears IsActive, and every query here filters on
 * IsActive, so a deleted template disappears from all of them.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.OperationRecordSection.Prescription
{
    public class PrescriptionTemplateService : BaseService, IPrescriptionTemplateService
    {
        public PrescriptionTemplateService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// Items is set to an empty list rather than loaded, which keeps search results light.
        /// Unlike the drug search, there is no row cap.
        /// </summary>
        public async Task<List<PrescriptionTemplateViewModel>?> Search(string? q, int clinicId, string clinicUserId)
        {
            try
            {
                q = q?.Trim();
                var query = db.PrescriptionTemplates
                    .Where(x => x.ClinicId == clinicId && x.IsActive);

                if (!string.IsNullOrEmpty(q))
                    query = query.Where(x => x.Name.Contains(q));

                var data = await query
                    .OrderBy(x => x.Name)
                    .Select(x => new PrescriptionTemplateViewModel
                    {
                        PrescriptionTemplateId = x.PrescriptionTemplateId,
                        Code = x.Code,
                        Name = x.Name,
                        Notes = x.Notes,
                        IsActive = x.IsActive,
                        Items = new List<OperationRecordPrescriptionItemViewModel>()
                    })
                    .AsNoTracking()
                    .ToListAsync();

                return data;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { q });
                return null;
            }
        }

        public async Task<PrescriptionTemplateViewModel?> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // MedicineDoseName and Dose use the linked dose row's text when MedicineDoseId is
                // set and fall back to the item's own Dose text otherwise. Linked names are null
                // when the matching id is null. Items are ordered by SortOrder, and the item id
                // breaks ties.
                var data = await db.PrescriptionTemplates
                    .Where(x => x.ClinicId == clinicId && x.PrescriptionTemplateId == id && x.IsActive)
                    .Select(x => new PrescriptionTemplateViewModel
                    {
                        PrescriptionTemplateId = x.PrescriptionTemplateId,
                        Code = x.Code,
                        Name = x.Name,
                        Notes = x.Notes,
                        IsActive = x.IsActive,
                        Items = x.Items
                            .OrderBy(i => i.SortOrder)
                            .ThenBy(i => i.PrescriptionTemplateItemId)
                            .Select(i => new OperationRecordPrescriptionItemViewModel
                            {
                                MedicineId = i.MedicineId,
                                MedicineName = i.MedicineId != null ? i.Medicine!.Title : null,
                                MedicineDoseId = i.MedicineDoseId,
                                MedicineDoseName = i.MedicineDoseId != null ? i.MedicineDose!.Dose : i.Dose,
                                PrescriptionDrugId = i.PrescriptionDrugId,
                                PrescriptionDrugName = i.PrescriptionDrugId != null ? i.PrescriptionDrug!.NameAr : null,
                                CustomDrugName = i.CustomDrugName,
                                Dose = i.MedicineDoseId != null ? i.MedicineDose!.Dose : i.Dose,
                                Frequency = i.Frequency,
                                Duration = i.Duration,
                                Timing = i.Timing,
                                Route = i.Route,
                                Instructions = i.Instructions,
                                Quantity = i.Quantity
                            })
                            .ToList()
                    })
                    .AsNoTracking()
                    .FirstOrDefaultAsync();

                return data;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { id });
                return null;
            }
        }

        public async Task<PrescriptionTemplateViewModel?> Upsert(PrescriptionTemplateViewModel model, int clinicId, string clinicUserId)
        {
            // The transaction starts outside the try so the catch can roll it back. It spans the
            // header save, the removal of old items and the inserts of new ones, which take
            // several SaveChangesAsync calls.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                // A null name becomes empty and is then rejected by the whitespace check.
                model.Name = model.Name?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(model.Name))
                    throw new Exception("Template name is required");

                // Rows with no medicine, no catalog drug and no custom name are dropped before the
                // count check. For example, three rows where one holds only a dose leave two
                // items, and all-blank input is rejected.
                var items = (model.Items ?? new List<OperationRecordPrescriptionItemViewModel>())
                    .Where(i => i.MedicineId.HasValue || i.PrescriptionDrugId.HasValue || !string.IsNullOrWhiteSpace(i.CustomDrugName))
                    .ToList();

                if (items.Count == 0)
                    throw new Exception("Template must have at least one medicine");

                // Checks for a name clash only among this clinic's active templates, excluding the
                // template being edited. A null id is compared as 0. Names of soft-deleted
                // templates can be reused.
                var nameDuplicate = await db.PrescriptionTemplates
                    .AsNoTracking()
                    .AnyAsync(x =>
                        x.ClinicId == clinicId &&
                        x.IsActive &&
                        x.Name == model.Name &&
                        x.PrescriptionTemplateId != (model.PrescriptionTemplateId ?? 0));

                if (nameDuplicate)
                    throw new Exception("Template name already exists");

                HealthyPlusModel.OperationRecordSection.Prescription.PrescriptionTemplate entity;
                // A null or non-positive id means create. Any other id must match an active
                // template of this clinic.
                if (model.PrescriptionTemplateId == null || model.PrescriptionTemplateId <= 0)
                {
                    entity = new HealthyPlusModel.OperationRecordSection.Prescription.PrescriptionTemplate
                    {
                        ClinicId = clinicId,
                        Name = model.Name,
                        Notes = model.Notes?.Trim(),
                        Code = await NextCode<HealthyPlusModel.OperationRecordSection.Prescription.PrescriptionTemplate>(clinicId),
                        IsActive = true,
                        CreatedId = clinicUserId,
                        CreatedDate = DateTime.UtcNow
                    };

                    await db.PrescriptionTemplates.AddAsync(entity);
                    // Saving here assigns the new template its database key, which the items below
                    // need for PrescriptionTemplateId.
                    await db.SaveChangesAsync();
                }
                else
                {
                    // Items are included so RemoveRange can delete the existing rows. A missing or
                    // inactive template throws, which rolls back the transaction and returns null.
                    var template = await db.PrescriptionTemplates
                        .Include(x => x.Items)
                        .FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.PrescriptionTemplateId == model.PrescriptionTemplateId && x.IsActive);

                    entity = template ?? throw new Exception("Template not found");

                    entity.Name = model.Name;
                    entity.Notes = model.Notes?.Trim();
                    entity.ModifiedId = clinicUserId;
                    entity.ModifiedDate = DateTime.UtcNow;

                    // Items are replaced as a whole rather than matched one by one. Old item rows
                    // are deleted, and the loop below creates new rows with new codes.
                    db.PrescriptionTemplateItems.RemoveRange(entity.Items);
                    await db.SaveChangesAsync();
                }

                // SortOrder counts up from 0 in input order. Because GetById orders by it, the
                // user's ordering is kept.
                var sort = 0;
                foreach (var item in items)
                {
                    var doseText = item.Dose?.Trim();
                    // The dose lookup is limited to this clinic. If the dose is found, its text
                    // overrides the typed dose. If not, the typed text is kept and MedicineDoseId
                    // is still stored.
                    if (item.MedicineDoseId != null)
                    {
                        var dose = await db.MedicineDoses.AsNoTracking()
                            .FirstOrDefaultAsync(d => d.MedicineDoseId == item.MedicineDoseId && d.ClinicId == clinicId);
                        if (dose != null) doseText = dose.Dose;
                    }

                    var log = new HealthyPlusModel.OperationRecordSection.Prescription.PrescriptionTemplateItem
                    {
                        ClinicId = clinicId,
                        PrescriptionTemplateId = entity.PrescriptionTemplateId,
                        SortOrder = sort++,
                        MedicineId = item.MedicineId,
                        MedicineDoseId = item.MedicineDoseId,
                        PrescriptionDrugId = item.PrescriptionDrugId,
                        CustomDrugName = item.CustomDrugName?.Trim(),
                        Dose = doseText,
                        Frequency = item.Frequency?.Trim(),
                        Duration = item.Duration?.Trim(),
                        Timing = item.Timing?.Trim(),
                        Route = item.Route?.Trim(),
                        Instructions = item.Instructions?.Trim(),
                        Quantity = item.Quantity?.Trim(),
                        Code = await NextCode<HealthyPlusModel.OperationRecordSection.Prescription.PrescriptionTemplateItem>(clinicId),
                        CreatedId = clinicUserId,
                        CreatedDate = DateTime.UtcNow
                    };

                    await db.PrescriptionTemplateItems.AddAsync(log);
                }

                // All new items are saved together, and the transaction is committed before
                // GetById reads the stored template back.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return await GetById(entity.PrescriptionTemplateId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Rolling back undoes the header changes and the item removal. The whole input
                // model is logged for context.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<bool> SoftDelete(int id, int clinicId, string clinicUserId)
        {
            try
            {
                var data = await db.PrescriptionTemplates
                    .FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.PrescriptionTemplateId == id && x.IsActive);
                // A template that is missing or already inactive still returns true, so repeated
                // deletes succeed. False means only that an exception occurred.
                if (data == null) return true;

                // Only the template header is flagged. Its items stay in place but can no longer
                // be reached through GetById or Upsert.
                data.IsActive = false;
                data.ModifiedId = clinicUserId;
                data.ModifiedDate = DateTime.UtcNow;
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { id });
                return false;
            }
        }
    }
}
