/*
 * Manages the single prescription attached to an operation record within one clinic: reading it,
 * saving it, deleting it and rendering it to a PDF. Every query filters on both clinicId and
 * operationRecordId and takes the first match. Upsert writes the header and then replaces all
 * items inside one database transaction. After the commit it updates the doctor ratio and re-reads
 * the result through GetByOperationRecordId. Each public method catches exceptions, logs them
 * through LogError and reports failure as null or false rather than throwing.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using ClinicService.MedicalStaffSection;
using ClinicService.ReportDocuments;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusModel;
using HealthyPlusModel.MedicineSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection.Prescription;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;

namespace ClinicService.OperationRecordSection.Prescription
{
    /// <summary>
    /// The first five constructor dependencies go to BaseService; db, LogError and
    /// NextCode&lt;T&gt; are used here without being declared in this class.
    /// </summary>
    public class OperationRecordPrescriptionService : BaseService, IOperationRecordPrescriptionService
    {
        /// <summary>
        /// Used only by Print, to get the path the PDF is written to.
        /// </summary>
        private readonly IFileHelper _fileHelper;
        /// <summary>
        /// Called by Upsert only after its transaction has committed.
        /// </summary>
        private readonly IDoctorOperationRatioService _doctorOperationRatioSer;

        public OperationRecordPrescriptionService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IFileHelper fileHelper,
            IDoctorOperationRatioService doctorOperationRatioSer
        ) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _fileHelper = fileHelper;
            _doctorOperationRatioSer = doctorOperationRatioSer;
        }

        /// <summary>
        /// Returns the stored prescription if one exists, otherwise an unsaved default for an
        /// existing record, otherwise null; errors also yield null.
        /// </summary>
        public async Task<OperationRecordPrescriptionViewModel?> GetByOperationRecordId(int operationRecordId, int clinicId, string clinicUserId)
        {
            try
            {
                // When MedicineDoseId is set, both MedicineDoseName and Dose come from the dose
                // catalog; otherwise both fall back to the item's stored free-text Dose. Items
                // come back ordered by their id.
                var prescription = await db.OperationRecordPrescriptions
                    .Where(x => x.ClinicId == clinicId && x.OperationRecordId == operationRecordId)
                    .Include(x => x.Items).ThenInclude(i => i.Medicine)
                    .Include(x => x.Items).ThenInclude(i => i.MedicineDose)
                    .Include(x => x.Items).ThenInclude(i => i.PrescriptionDrug)
                    .Select(x => new OperationRecordPrescriptionViewModel
                    {
                        OperationRecordPrescriptionId = x.OperationRecordPrescriptionId,
                        OperationRecordId = x.OperationRecordId,
                        ClinicBranchId = x.ClinicBranchId,
                        PrescriptionDateTime = x.PrescriptionDateTime,
                        Notes = x.Notes,
                        PaperSize = x.PaperSize,
                        Items = x.Items.OrderBy(i => i.OperationRecordPrescriptionItemId).Select(i => new OperationRecordPrescriptionItemViewModel
                        {
                            OperationRecordPrescriptionItemId = i.OperationRecordPrescriptionItemId,
                            Code = i.Code,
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
                        }).ToList()
                    }).AsNoTracking().FirstOrDefaultAsync();

                // A stored prescription wins; the record lookup below only runs when none exists
                // yet.
                if (prescription != null) return prescription;

                // Confirms the operation record belongs to this clinic before a blank form is
                // offered for it.
                var record = await db.OperationRecords.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.OperationRecordId == operationRecordId && x.ClinicId == clinicId);
                if (record == null) return null;

                // The blank form is not saved: OperationRecordPrescriptionId keeps its default,
                // the date is the current UTC time and the paper size is A4.
                return new OperationRecordPrescriptionViewModel
                {
                    OperationRecordId = operationRecordId,
                    ClinicBranchId = record.ClinicBranchId,
                    PrescriptionDateTime = DateTime.UtcNow,
                    PaperSize = "A4",
                    Items = new List<OperationRecordPrescriptionItemViewModel>()
                };
            }
            catch (Exception ex)
            {
                // Only the record id is logged; the caller sees null, the same result as a missing
                // record.
                await LogError(ex, new { operationRecordId });
                return null;
            }
        }

        /// <summary>
        /// Creates the header or updates it in place, then deletes every existing item and inserts
        /// the submitted ones. It returns the freshly read prescription, or null on any failure.
        /// </summary>
        public async Task<OperationRecordPrescriptionViewModel?> Upsert(OperationRecordPrescriptionViewModel model, int clinicId, string clinicUserId)
        {
            // The transaction covers the header save, the item removal and the re-insert, so a
            // failure in any of them undoes all of them.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                // Throwing sends a record missing from this clinic through the catch path, which
                // logs it and returns null.
                var record = await db.OperationRecords.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.OperationRecordId == model.OperationRecordId && x.ClinicId == clinicId)
                    ?? throw new Exception("Operation Record Not Found");

                // A branch id of 0 counts as not given and falls back to the record's branch.
                model.ClinicBranchId = model.ClinicBranchId == 0 ? record.ClinicBranchId : model.ClinicBranchId;
                // Normalizes the size: " a5 " becomes "A5", blank becomes "A4", and anything else,
                // such as "letter" → "LETTER", fails the check below and also becomes "A4".
                model.PaperSize = string.IsNullOrWhiteSpace(model.PaperSize) ? "A4" : model.PaperSize.Trim().ToUpper();
                if (model.PaperSize is not ("A4" or "A5"))
                    model.PaperSize = "A4";

                // Loaded with tracking and with its items, so the items can be removed below.
                var entity = await db.OperationRecordPrescriptions
                    .Include(x => x.Items)
                    .FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.OperationRecordId == model.OperationRecordId);

                // A new header gets its Code from NextCode and is saved at once, so
                // entity.OperationRecordPrescriptionId holds the stored key when the items are
                // built.
                if (entity == null)
                {
                    entity = new OperationRecordPrescription
                    {
                        ClinicId = clinicId,
                        ClinicBranchId = model.ClinicBranchId,
                        OperationRecordId = model.OperationRecordId,
                        PrescriptionDateTime = model.PrescriptionDateTime,
                        Notes = model.Notes,
                        PaperSize = model.PaperSize,
                        Code = await NextCode<OperationRecordPrescription>(clinicId),
                        CreatedId = clinicUserId,
                        CreatedDate = DateTime.UtcNow
                    };
                    await db.OperationRecordPrescriptions.AddAsync(entity);
                    await db.SaveChangesAsync();
                }
                else
                {
                    // On update, Code and the creation fields are kept; only the editable header
                    // fields and the modification stamp change.
                    entity.ModifiedId = clinicUserId;
                    entity.ModifiedDate = DateTime.UtcNow;
                    entity.PrescriptionDateTime = model.PrescriptionDateTime;
                    entity.Notes = model.Notes;
                    entity.PaperSize = model.PaperSize;
                    entity.ClinicBranchId = model.ClinicBranchId;
                    await db.SaveChangesAsync();
                }

                // Items are replaced, not merged, so item ids and codes change on every save even
                // when the content is unchanged.
                db.OperationRecordPrescriptionItems.RemoveRange(entity.Items);
                await db.SaveChangesAsync();

                // A null Items list is treated as empty, which leaves the prescription with no
                // items.
                var items = model.Items ?? new List<OperationRecordPrescriptionItemViewModel>();
                foreach (var item in items)
                {
                    // Rows naming no catalog medicine, no prescription drug and no custom name are
                    // silently dropped.
                    if (!item.MedicineId.HasValue && !item.PrescriptionDrugId.HasValue && string.IsNullOrWhiteSpace(item.CustomDrugName))
                        continue;

                    // A dose found in the catalog for this clinic overrides the typed text. If the
                    // MedicineDoseId is not found, the trimmed typed text is kept and the id is
                    // still stored.
                    var doseText = item.Dose?.Trim();
                    if (item.MedicineDoseId.HasValue)
                    {
                        var doseEntity = await db.MedicineDoses.AsNoTracking()
                            .FirstOrDefaultAsync(d => d.MedicineDoseId == item.MedicineDoseId && d.ClinicId == clinicId);
                        if (doseEntity != null) doseText = doseEntity.Dose;
                    }

                    // Each item gets its own NextCode, awaited one at a time inside the loop, and
                    // text fields are trimmed.
                    var entityItem = new OperationRecordPrescriptionItem
                    {
                        ClinicId = clinicId,
                        OperationRecordPrescriptionId = entity.OperationRecordPrescriptionId,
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
                        Code = await NextCode<OperationRecordPrescriptionItem>(clinicId),
                        CreatedId = clinicUserId,
                        CreatedDate = DateTime.UtcNow
                    };
                    // Items are only added here; the single save below writes them all.
                    await db.OperationRecordPrescriptionItems.AddAsync(entityItem);
                }

                // The commit makes the header change and the item replacement visible together.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();

                // Runs outside the transaction, so the prescription stays saved even if this call
                // throws.
                await _doctorOperationRatioSer.UpdateDoctorRatio(model.OperationRecordId, clinicId, clinicUserId);

                // Re-reading returns the stored shape, including dose names resolved from the
                // catalog and the new item ids.
                return await GetByOperationRecordId(model.OperationRecordId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Rolls back the work, logs the submitted model and returns null.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Removes the prescription and its items for the record; an absent prescription counts as
        /// success.
        /// </summary>
        public async Task<bool> Delete(int operationRecordId, int clinicId, string clinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var entity = await db.OperationRecordPrescriptions
                    .Include(x => x.Items)
                    .FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.OperationRecordId == operationRecordId);
                // Nothing to delete still returns true, so repeating a delete is harmless.
                if (entity == null) return true;

                // Items are removed explicitly alongside the header, and both go in one save.
                db.OperationRecordPrescriptionItems.RemoveRange(entity.Items);
                db.OperationRecordPrescriptions.Remove(entity);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, new { operationRecordId });
                // False only when the lookup, the save or the commit throws.
                return false;
            }
        }

        /// <summary>
        /// Loads the prescription with its patient, doctor, operation, clinic and item lookups,
        /// then builds a print model and writes a PDF. It returns the file path, or null when no
        /// prescription exists or anything fails.
        /// </summary>
        public async Task<string?> Print(int operationRecordId, string paperSize, int clinicId, string clinicUserId, string lang)
        {
            try
            {
                var prescription = await db.OperationRecordPrescriptions
                    .Include(x => x.OperationRecord).ThenInclude(o => o.Patient)
                    .Include(x => x.OperationRecord).ThenInclude(o => o.Doctor)
                    .Include(x => x.OperationRecord).ThenInclude(o => o.Operation)
                    .Include(x => x.OperationRecord).ThenInclude(o => o.Clinic)
                    .Include(x => x.Items).ThenInclude(i => i.Medicine)
                    .Include(x => x.Items).ThenInclude(i => i.MedicineDose)
                    .Include(x => x.Items).ThenInclude(i => i.PrescriptionDrug)
                    .FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.OperationRecordId == operationRecordId);

                if (prescription == null) return null;

                // Patient, Doctor and Operation are dereferenced with !, so if any is missing the
                // resulting exception is caught and the method returns null.
                var printData = new OperationRecordPrescriptionPrintModel
                {
                    ClinicName = prescription.OperationRecord.Clinic.Name,
                    ClinicLogoBase64 = prescription.OperationRecord.Clinic.Logo,
                    PatientName = prescription.OperationRecord.Patient!.FullName,
                    PatientCode = prescription.OperationRecord.Patient.Code.ToString(),
                    PatientMobile = prescription.OperationRecord.Patient.Mobile,
                    DoctorName = prescription.OperationRecord.Doctor!.Name,
                    PrescriptionDateTime = prescription.PrescriptionDateTime,
                    OperationName = prescription.OperationRecord.Operation!.Name,
                    Notes = prescription.Notes
                };
                // A non-blank paperSize argument overrides the stored one and is only uppercased
                // here, so "a5" prints as A5.
                printData.PaperSize = string.IsNullOrWhiteSpace(paperSize) ? prescription.PaperSize : paperSize.ToUpper();

                // Uses the same dose fallback as GetByOperationRecordId, but keeps the order the
                // loaded collection yields, with no OrderBy.
                printData.Items = prescription.Items.Select(i => new OperationRecordPrescriptionItemViewModel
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
                }).ToList();

                // The same generated path is both the PDF's output location and the method's
                // return value.
                string directory = _fileHelper.GetReportPath(clinicId, clinicUserId, "OperationRecordPrescription", "pdf");
                var doc = new PrescriptionDocument(printData, lang);
                // The lang argument is handed to PrescriptionDocument along with the print model.
                doc.GeneratePdf(directory);
                return directory;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { operationRecordId, paperSize });
                return null;
            }
        }
    }
}
