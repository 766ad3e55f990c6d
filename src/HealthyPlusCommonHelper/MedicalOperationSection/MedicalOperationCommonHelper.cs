/*
 * Keeps a clinic's medical operation records and the follow-up sheet of each. Operations are
 * searched, suggested by name, inserted with the clinic's next code and edited. Each operation's
 * sheet lives in a separate per-type table (TEntity, a MedicalFollowupTable) linked by
 * MedicalOperationId. GetFollowup reads that sheet and EditFollowup writes it. Mapping between
 * entities and page models goes through the injected AutoMapper IMapper. Every write goes through
 * the shared db context and is saved by one SaveChangesAsync per call. The cosmetic procedure and
 * laser helpers call the generic sheet pair with their own entity and page model types.
 */
using AutoMapper;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.MedicalOperationSection
{
    public class MedicalOperationCommonHelper : BaseCommonHelper, IMedicalOperationCommonHelper
    {
        /// <summary>
        /// Maps operations to MedicalOperationViewModel, maps sheets to and from their page models,
        /// and copies models onto tracked sheets.
        /// </summary>
        private readonly IMapper mapper;

        public MedicalOperationCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMapper mapper)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            this.mapper = mapper;
        }

        /// <summary>
        /// ignoreClinic drops the clinic filter; the clinic side always passes false.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(MedicalOperationSearchModel model, int clinicId, bool ignoreClinic)
        {
            // Null or empty filters drop out of the query. The results are ordered by operation
            // date, newest first.
            var query = db.MedicalOperations.AsNoTracking()
                .Where(s => (ignoreClinic || s.ClinicId == clinicId)
                    && (model.Type == null || s.MedicalOperationTypeId == model.Type)
                    && (model.PatientId == null || s.PatientId == model.PatientId)
                    && (string.IsNullOrEmpty(model.Name) || s.Name.Contains(model.Name)))
                .OrderByDescending(s => s.OperationDate);

            // Total counts all matches before paging; only the page of rows is loaded and then
            // mapped to view models.
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = mapper.Map<List<MedicalOperationViewModel>>(await query.Skip(model.Skip).Take(model.Take).ToListAsync())
            };
        }

        /// <summary>
        /// The distinct operation names of the clinic that contain the term, in name order.
        /// </summary>
        public async Task<SearchResponseViewModel> SuggestByTerm(SuggestSearchModel model, int clinicId)
        {
            // Distinct runs before counting, so Total is the number of distinct names. For
            // example, "Laser" used five times counts as one name.
            var names = db.MedicalOperations.AsNoTracking()
                .Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(model.Term) || s.Name.Contains(model.Term)))
                .Select(s => s.Name)
                .Distinct();

            // Data holds the first Take names in ascending order, while Total counts all of them.
            return new SearchResponseViewModel
            {
                Total = await names.CountAsync(),
                Data = await names.OrderBy(n => n).Take(model.Take).ToListAsync()
            };
        }

        /// <summary>
        /// Counts the patient's operations of the type that have a filled sheet; an unknown type
        /// gives false.
        /// </summary>
        public async Task<object> CheckPreviousMedicalOperation(int type, int patientId, int clinicId)
        {
            // Each known type picks the operation ids that have a row in its sheet table; this
            // stays a subquery run inside the count.
            IQueryable<int>? sheets = (MedicalOperationTypeEnum)type switch
            {
                MedicalOperationTypeEnum.CosmeticProcedure => db.MP_CosmeticProcedureFollowups.Select(s => s.MedicalOperationId),
                MedicalOperationTypeEnum.Laser => db.MP_Lasers.Select(s => s.MedicalOperationId),
                _ => null
            };
            // An unknown type number falls to null and returns false instead of a count object.
            if (sheets == null)
            {
                return false;
            }

            // Only operations of this patient, clinic and type that have a sheet are counted. For
            // example, three laser operations of which two have sheets give 2.
            int count = await db.MedicalOperations.CountAsync(s => s.ClinicId == clinicId && s.PatientId == patientId
                && s.MedicalOperationTypeId == type && sheets.Contains(s.MedicalOperationId));
            return new { count, hasRecords = count > 0 };
        }

        public async Task<MedicalOperation> InsertMedicalOperation(MedicalOperation data, MedicalOperationTypeEnum type, UserTypeEnum userType, int clinicId, string userId)
        {
            // Setting the id to 0 makes the database generate a new key, even when the caller sent
            // an id.
            data.MedicalOperationId = 0;
            data.ClinicId = clinicId;
            data.MedicalOperationTypeId = (int)type;
            // The code is one more than the clinic's highest operation code, so codes 1 to 7 give
            // 8, and a clinic's first operation gets 1.
            data.Code = await NextCode<MedicalOperation>(clinicId);
            data.CreatedId = userId;
            data.CreatedDate = DateTime.UtcNow;
            data.CreatedByType = userType;
            await db.MedicalOperations.AddAsync(data);
            // The saved entity is returned with its generated MedicalOperationId.
            await db.SaveChangesAsync();
            return data;
        }

        /// <summary>
        /// Changes the date, name and notes; the patient, type, clinic and code stay. Throws when
        /// the operation is not one of the clinic's.
        /// </summary>
        public async Task<MedicalOperation> EditMedicalOperation(MedicalOperationViewModel model, UserTypeEnum userType, int clinicId, string userId)
        {
            // Matching on clinicId as well makes an operation of another clinic behave as if it
            // were missing, which throws a plain Exception.
            var data = await db.MedicalOperations.FirstOrDefaultAsync(s => s.MedicalOperationId == model.MedicalOperationId && s.ClinicId == clinicId)
                ?? throw new Exception($"Medical operation {model.MedicalOperationId} not found");
            data.OperationDate = model.OperationDate;
            data.Name = model.Name;
            data.Notes = model.Notes;
            data.ModifiedId = userId;
            data.ModifiedDate = DateTime.UtcNow;
            // The entity is tracked, so saving writes only the fields changed above.
            await db.SaveChangesAsync();
            return data;
        }

        /// <summary>
        /// The operation of the type with its sheet; null when there is no such operation. An
        /// operation whose sheet is not filled yet gives empty details.
        /// </summary>
        public async Task<TPageModel?> GetFollowup<TEntity, TPageModel>(int medicalOperationId, MedicalOperationTypeEnum type, int clinicId, bool ignoreClinic)
            where TEntity : MedicalFollowupTable
            where TPageModel : class, IMedicalFollowupPageModel, new()
        {
            // The type has to match too, so an id of another operation type gives null.
            // ignoreClinic lifts the clinic check.
            var operation = await db.MedicalOperations.AsNoTracking()
                .FirstOrDefaultAsync(s => s.MedicalOperationId == medicalOperationId && s.MedicalOperationTypeId == (int)type && (ignoreClinic || s.ClinicId == clinicId));
            if (operation == null)
            {
                return null;
            }

            // The sheet is found only by MedicalOperationId; at most one is expected per
            // operation.
            var sheet = await db.Set<TEntity>().AsNoTracking().FirstOrDefaultAsync(s => s.MedicalOperationId == medicalOperationId);
            // An operation without a sheet gets an empty page model, so the caller still gets the
            // operation.
            var page = sheet == null ? new TPageModel() : mapper.Map<TPageModel>(sheet);
            // This is set after mapping, so the operation view always comes from the operation row
            // and not from the sheet.
            page.MedicalOperation = mapper.Map<MedicalOperationViewModel>(operation);
            return page;
        }

        /// <summary>
        /// Writes the sheet's details onto the operation's sheet, creating it on the first edit.
        /// </summary>
        public async Task EditFollowup<TEntity, TPageModel>(TPageModel model, int medicalOperationId, UserTypeEnum userType, string userId)
            where TEntity : MedicalFollowupTable, new()
        {
            // The sheet is read with tracking so that changes mapped onto it are saved as an
            // update.
            var sheet = await db.Set<TEntity>().FirstOrDefaultAsync(s => s.MedicalOperationId == medicalOperationId);
            if (sheet == null)
            {
                // A first edit creates the sheet and fills its created fields; a later edit fills
                // the modified fields instead.
                sheet = new TEntity { CreatedId = userId, CreatedDate = DateTime.UtcNow, CreatedByType = userType };
                await db.Set<TEntity>().AddAsync(sheet);
            }
            else
            {
                sheet.ModifiedId = userId;
                sheet.ModifiedDate = DateTime.UtcNow;
            }

            // The model is copied onto the existing instance, which keeps it tracked or added.
            mapper.Map(model, sheet);
            // The id is set after mapping, so no value in the model can attach the sheet to
            // another operation.
            sheet.MedicalOperationId = medicalOperationId;
            // A single save inserts a new sheet or updates an existing one.
            await db.SaveChangesAsync();
        }
    }
}
