/*
 * Manages clinic-scoped patient records. It handles edits that re-sync open bills when the
 * patient's company changes, bulk inserts with consecutive codes, single lookups that attach
 * portal-login details, and a term search that can force chosen patients into the results. It also
 * manages portal login accounts (create or restore, change password, soft delete) and an
 * inactive-patient report. Every query runs on the inherited context through `_db`, so one
 * `SaveChangesAsync` commits whatever the call changed. The report path always runs
 * `NormalizeInactivePatientSearch`, then `GenerateInactivePatientReportQuery`, then either pages
 * the result or writes it to an Excel file. Most public methods catch exceptions, log them through
 * `base.LogError` and return null or false instead of throwing.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection;
using ClinicService.PatientSection.Lookup;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCommonHelper.PatientSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.UserSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.PatientSection
{
    /// <summary>
    /// Members used here but not declared here, such as `db`, `Mapper`, `LogError`, `ClinicConfig`,
    /// `ClinicConfigSync` and `NextCode`, come from the generic base service; `Edit` and `GetById`
    /// override its behaviour for patients.
    /// </summary>
    public class PatientService : BaseBusinessService<HealthyPlusModel.PatientSection.Patient, PatientViewModel>, IPatientService
    {
        private readonly IPatientCommonHelper _PatientCommonHelper;
        private readonly IFileHelper _fileHelper;
        private readonly ICompanyMoneyTransactionSyncHelper _companyMoneyTransactionSyncHelper;
        /// <summary>
        /// Alias for the inherited context, so every method here reads and writes through the same
        /// tracked context instance.
        /// </summary>
        private HealthyPlusContext _db => db;


        /// <summary>
        /// Keeps the patient search helper, the report file-path helper and the bill sync helper;
        /// all other dependencies are handed to the base class.
        /// </summary>
        public PatientService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IPatientCommonHelper patientCommonHelper, IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor,IFileHelper fileHelper, ICompanyMoneyTransactionSyncHelper companyMoneyTransactionSyncHelper) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _PatientCommonHelper = patientCommonHelper;
            _fileHelper= fileHelper;
            _companyMoneyTransactionSyncHelper = companyMoneyTransactionSyncHelper;
        }

        /// <summary>
        /// The old CompanyId must be read before `base.Edit` runs, because afterwards the stored
        /// value is already the new one. Example: stored company 5, model company 7, and a non-null
        /// edit result, so the patient's open bills are re-synced; 5 to 5 skips the sync. If no row
        /// matches, the old value is the type's default, so any different CompanyId counts as a
        /// change.
        /// </summary>
        public override async Task<PatientViewModel> Edit(PatientViewModel model, int clinicId, string clinicUserId)
        {
            var oldCompanyId = await _db.Patients
                .Where(p => p.ClinicId == clinicId && p.PatientId == model.PatientId)
                .Select(p => p.CompanyId)
                .FirstOrDefaultAsync();

            // A null result means the base edit did nothing, so no bill sync is attempted.
            var result = await base.Edit(model, clinicId, clinicUserId);
            if (result != null)
            {
                if (model.PatientId != null)
                {
                    if (oldCompanyId != model.CompanyId)
                    {
                        await _companyMoneyTransactionSyncHelper.SyncAllOpenBillsForPatientAsync(model.PatientId.Value, clinicId, clinicUserId);
                    }
                }
            }



            return result;
        }
        /// <summary>
        /// Always throws, so callers have to list patients through `Search` or `SearchByTerm`
        /// instead.
        /// </summary>
        public override Task<List<PatientViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Maps each view model to an entity stamped with clinic, creator and UTC creation time.
        /// Codes are handed out consecutively from one `NextCode` read: NextCode 120 and three
        /// patients give codes 120, 121 and 122. All rows go into one `SaveChangesAsync`, which EF
        /// Core runs as a single transaction, so either every row is stored or none are. On failure
        /// it logs and returns false.
        /// </summary>
        public async Task<bool> InsertList(List<PatientViewModel> list, int clinicId, string clinicUserId)
        {
            try
            {
                var patientList = new List<Patient>();

                var nextCode= await NextCode(clinicId);
                var i = 0;
                foreach (var patient in list)
                {
                    var mPatient = Mapper.Map<Patient>(patient);
                    mPatient.ClinicId = clinicId;
                    mPatient.CreatedDate = DateTime.UtcNow;
                    mPatient.CreatedId = clinicUserId;
                    mPatient.Code = nextCode + i;
                    patientList.Add(mPatient);
                    i++;
                }

                await _db.Patients.AddRangeAsync(patientList);
                await _db.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, list);
                return false;

            }
        }


        /// <summary>
        /// True only when a patient config exists and its `EnableEditCode` is true; a missing
        /// config yields false through the null-conditional.
        /// </summary>
        public override bool EnableCodeEdit(int clinicId)
        {
            var config = ClinicConfigSync<PatientConfig>(clinicId, HealthyPlusCore.Enums.ClinicConfigTypeEnum.Patient);
            return config?.EnableEditCode == true;

        }

        /// <summary>
        /// Looks the patient up within the clinic only, so an id from another clinic returns null
        /// just like a missing one.
        /// </summary>
        public override async Task<PatientViewModel> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                var patient = await _db.Patients.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.PatientId == id);

                if (patient == null)
                {
                    return null;
                }
                var doc = Mapper.Map<PatientViewModel>(patient);
                if (doc == null)
                {
                    return null;
                }

                // Only a non-deleted portal account is attached. `ChangePassword` and
                // `DeletePatientUser` look up accounts without this filter.
                var patUser = await _db.PatientUsers.FirstOrDefaultAsync(s => s.PatientId == patient.PatientId && s.ClinicId == clinicId && s.IsDeleted == false);
                if (patUser != null)
                {
                    // Exposes only the user name and registration date of the account, never its
                    // hash or email.
                    doc.PatientUserObj = new
                    {
                        patUser.UserName,
                        patUser.RegisterDate
                    };
                }

                return doc;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, id);
                return null;

            }
        }

        /// <summary>
        /// Thin wrapper over the common helper's search; any exception is logged and turned into a
        /// null result.
        /// </summary>
        public async Task<object> Search(PatientSearchModel model, int clinicId)
        {
            try
            {
                var response = await _PatientCommonHelper.Search(model, clinicId);

                return response;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return null;

            }

        }



        /// <summary>
        /// Shortcut that always asks the helper for the Session summary type of one patient.
        /// </summary>
        public async Task<object> PatientSummary(int patientId,int clinicId, string clinicUserId)
        {
            try
            {


                var model = new PatientSummarySearchModel()
                {
                    PatientId = patientId,
                    Type = PatientSummaryTypeEnum.Session,
                };
                var response = await _PatientCommonHelper.PatientSummary(model, clinicId);

                return response;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, new { patientId });
                return null;

            }
        }
 /// <summary>
 /// Passes the caller's summary model through unchanged, so the caller chooses the summary type.
 /// </summary>
 public async Task<object> PatientSummary(PatientSummarySearchModel model,int clinicId, string clinicUserId)
        {
            try
            {

                var response = await _PatientCommonHelper.PatientSummary(model, clinicId);

                return response;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return null;

            }
        }


        /// <summary>
        /// Returns up to 20 term matches ordered by FirstName. Patients listed in `includeIds` are
        /// placed ahead of them regardless of the term, so the total can exceed 20. The result is a
        /// light anonymous projection with names of related lookups in both languages.
        /// </summary>
        public async Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId)
        {
            try
            {

                int[] ids = null;
                if (!string.IsNullOrEmpty(includeIds))
                {
                    // `includeIds` is a comma list such as "4,9", which becomes [4, 9]. A
                    // non-numeric entry makes `int.Parse` throw, and the catch then returns null.
                    ids = includeIds.Split(',').Select(int.Parse).ToArray();
                }
                // The term is normalized once, and the same normalized value is matched against
                // SearchName and the raw name, mobile and code columns.
                term = HealthyPlusCommonHelper.BaseCommonHelper.SearchName(term);

                var include = new List<HealthyPlusModel.PatientSection.Patient>();
                // An empty term matches every patient of the clinic, still capped at 20. Code is
                // compared as text, so term "12" also matches code 312.
                var list = await _db.Patients.AsNoTracking().Include(s => s.Country).Include(s => s.Town).Include(s => s.State).Include(s => s.Township).Include(s => s.HeardAboutUs).Include(s => s.MaritalStatus).Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(term) ||
                s.SearchName.Contains(term)
                || s.FirstName.Contains(term)
                || (!string.IsNullOrEmpty(s.SecondName) && s.SecondName.Contains(term))
                || (!string.IsNullOrEmpty(s.ThirdName) && s.ThirdName.Contains(term))
                || s.FourthName.Contains(term)
                || s.Code.ToString().Contains(term)
                || (!string.IsNullOrEmpty(s.Mobile) && s.Mobile.Contains(term))
                )).OrderBy(s => s.FirstName).Take(20).ToListAsync();

                if (ids != null)
                {
                    // The forced ids are loaded without the term filter, but only within the same
                    // clinic.
                    include = await _db.Patients.AsNoTracking().Include(s => s.Country).Include(s => s.Town).Include(s => s.State).Include(s => s.Township).Include(s => s.HeardAboutUs).Include(s => s.MaritalStatus).Where(s => s.ClinicId == clinicId && ids.Contains(s.PatientId)).ToListAsync();
                }
                // The included rows are concatenated first, and `DistinctBy` keeps the first
                // occurrence. A patient who is both included and matched therefore appears once,
                // in the included position. `bt` and `ms` carry blood type and marital status.
                return include.Concat(list).DistinctBy(s => s.PatientId).Select(s => new { s.PatientId, s.Code, s.FirstName, s.SecondName, s.ThirdName, s.FourthName, s.FullName, s.IdentityCardNumber, s.Address, s.Mobile, s.Mobile2, s.Note, s.Email, bt = s.BloodType, Country = s.Country == null ? null : new { s.Country.NameAr, s.Country.NameEn }, Town = s.Town == null ? null : new { s.Town.NameAr, s.Town.NameEn }, State = s.State == null ? null : new { s.State.NameAr, s.State.NameEn }, Township = s.Township == null ? null : new { s.Township.NameAr, s.Township.NameEn }, HeardAboutUs = s.HeardAboutUs == null ? null : new { s.HeardAboutUs.NameAr, s.HeardAboutUs.NameEn }, ms = s.MaritalStatus == null ? null : new { s.MaritalStatus.NameAr, s.MaritalStatus.NameEn }, genderId = s.GenderId, Birthdate = s.Birthdate });

            }

            catch (Exception ex)
            {
                await base.LogError(ex, term);
                return null;

            }
        }





        /// <summary>
        /// Creates or restores the patient's portal account only when the clinic's patient config
        /// enables login. A null config throws on `EnableLogin`, which the catch turns into false.
        /// </summary>
        public async Task<bool> SetLoginCreditional(SetPatientLoginCreditional model, int clinicId, string clinicUserId)
        {
            try
            {
                var config = await ClinicConfig<PatientConfig>(clinicId, ClinicConfigTypeEnum.Patient);

                if (!config.EnableLogin)
                {
                    return false;
                }

                // The user name is stored lowercased, and its normalized form is that value
                // uppercased, so "Ali" is stored as "ali" and normalized as "ALI".
                model.Username = model.Username.ToLower();

                var pat = await _db.Patients.FirstOrDefaultAsync(s => s.PatientId == model.PatientId && s.ClinicId == clinicId);

                if (pat == null)
                {
                    return false;
                }
                // An existing account is matched by PatientId alone, including a soft-deleted one.
                // It is revived and overwritten rather than creating a second account for the same
                // patient.
                var user = await _db.PatientUsers.FirstOrDefaultAsync(s => s.PatientId == pat.PatientId);
                if (user != null)
                {
                    user.IsDeleted = false;
                    user.DeletedDate = null;
                    user.ModifiedId = clinicUserId;
                    user.ModifiedDate = DateTime.UtcNow;
                    user.PasswordHash = IdentityHelper.HashPassword(model.Password);
                    user.NormalizedUserName = model.Username.ToUpper();
                    user.UserName = model.Username;
                    // The account email is always copied from the patient record, so a null
                    // patient email leaves both email fields null.
                    user.Email = pat.Email;
                    user.NormalizedEmail = pat.Email?.ToUpper();
                    await _db.SaveChangesAsync();
                    return true;

                }


                // A new account starts with email and phone unconfirmed, and its registration and
                // creation times are both the current UTC time.
                user = new PatientUser
                {
                    UserName = model.Username,
                    Email = pat.Email,
                    RegisterDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow,
                    PasswordHash = IdentityHelper.HashPassword(model.Password),
                    ClinicId = clinicId,
                    NormalizedUserName = model.Username.ToUpper(),
                    NormalizedEmail = pat.Email?.ToUpper(),
                    PatientId = pat.PatientId,
                    EmailConfirmed = false,
                    PhoneNumberConfirmed = false,
                    IsDeleted = false,



                };
                await _db.PatientUsers.AddAsync(user);
                await _db.SaveChangesAsync();
                return true;

            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return false;

            }
        }

        /// <summary>
        /// Finds the account by patient and clinic without checking IsDeleted, so a soft-deleted
        /// account's password can still be changed. A missing account or one with an empty Id
        /// returns false.
        /// </summary>
        public async Task<bool> ChangePassword(ChangePatientLoginCreditional model, int clinicId, string clinicUserId)
        {
            try
            {
                var user = await _db.PatientUsers.FirstOrDefaultAsync(s => s.PatientId == model.PatientId && s.ClinicId == clinicId);
                if (user == null || string.IsNullOrEmpty(user.Id))
                {
                    return false;
                }

                user.PasswordHash = IdentityHelper.HashPassword(model.NewPassword);
                user.ModifiedId = clinicUserId;
                user.ModifiedDate = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                return true;

            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return false;

            }
        }

        /// <summary>
        /// Soft delete: the row stays and is only flagged with a UTC deletion time.
        /// `SetLoginCreditional` later clears the flag, and `GetById` stops showing the account
        /// once it is flagged.
        /// </summary>
        public async Task<bool> DeletePatientUser(int patientId, int clinicId, string clinicUserId)
        {
            try
            {
                var user = await _db.PatientUsers.FirstOrDefaultAsync(s => s.PatientId == patientId && s.ClinicId == clinicId);
                if (user == null || string.IsNullOrEmpty(user.Id))
                {
                    return false;
                }

                user.IsDeleted = true;
                user.DeletedDate = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                return true;

            }
            catch (Exception ex)
            {
                await base.LogError(ex, patientId);
                return false;

            }
        }

        /// <summary>
        /// Runs the shared report query twice, first for the total count and then for one page
        /// taken with the model's Skip and Take, so Total reflects all matches, not just the page.
        /// </summary>
        public async Task<SearchResponseViewModel> InactivePatient(InactivePatientSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Must run first, because the query builder reads the normalized months and the
                // filled-in advanced dates.
                NormalizeInactivePatientSearch(model);

                var query = GenerateInactivePatientReportQuery(model, clinicId);

                var response = new SearchResponseViewModel();
                response.Total = await query.CountAsync();
                response.Data = await query.Select(p => new {  p.PatientId, p.Code, p.FullName, p.Mobile, p.Mobile2, p.Email, p.LastProcedureDate, p.TotalCost, p.TotalPaid }).Skip(model.Skip).Take(model.Take).ToListAsync();

                return response;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return null;

            }
        }

        /// <summary>
        /// Uses the same filters as `InactivePatient` but materializes every matching row without
        /// Skip or Take. It writes an xlsx file to the path supplied by the file helper and returns
        /// that path, or null on failure.
        /// </summary>
        public async Task<string> ExportInactivePatientReport(InactivePatientSearchModel model, int clinicId, string clinicUserId, string lang)
        {
            try
            {

                NormalizeInactivePatientSearch(model);

                model.Page = 1;
                model.RecordPerPage = 100000;

                var query = GenerateInactivePatientReportQuery(model, clinicId);


                var data = await query.Select(p => new InactivePatientReportViewModel()
                {
                    PatientId = p.PatientId,
                    Code = p.Code,
                    FullName = p.FullName,
                    Mobile = p.Mobile,
                    Mobile2 = p.Mobile2,
                    Email = p.Email,
                    LastProcedureDate = p.LastProcedureDate,
                    TotalCost = p.TotalCost,
                    TotalPaid = p.TotalPaid
                }).ToListAsync();
                var filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "ExportInactivePatientReport", "xlsx");
                ExportReportToExcel(data, filePath,lang);

                return filePath;
            }
            catch (Exception ex)
            {
                await base.LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Any InactiveMonths other than 1, 3, 6, 12 or 24 is replaced by 6, so 5 or 0 becomes 6.
        /// With the advanced filter on, a missing DateFrom becomes 1900-01-01 at midnight and a
        /// missing DateTo becomes the end of today in UTC. A given From is moved to the start of
        /// its day and a given To to the last millisecond of its day.
        /// </summary>
        private static void NormalizeInactivePatientSearch(InactivePatientSearchModel model)
        {
            switch (model.InactiveMonths)
            {
                case 1:
                case 3:
                case 6:
                case 12:
                case 24:
                    break;
                default:
                    model.InactiveMonths = 6;
                    break;
            }

            // Without the advanced filter only the months value matters, so the dates are left as
            // they came in.
            if (!model.UseAdvancedDateFilter)
            {
                return;
            }

            if (model.DateFrom != null)
            {
                model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom.Value, 0, 0, 0, 0);
            }
            else
            {
                model.DateFrom = DateTimeHelper.ChangeTime(new DateTime(1900, 1, 1), 0, 0, 0, 0);
            }

            if (model.DateTo != null)
            {
                model.DateTo = DateTimeHelper.ChangeTime(model.DateTo.Value, 23, 59, 59, 999);
            }
            else
            {
                model.DateTo = DateTimeHelper.ChangeTime(DateTime.UtcNow.Date, 23, 59, 59, 999);
            }

            // Reversed bounds are swapped instead of rejected: From 10 March and To 1 March become
            // 1 March to 10 March.
            if (model.DateFrom != null && model.DateTo != null && model.DateFrom.Value > model.DateTo.Value)
            {
                (model.DateFrom, model.DateTo) = (model.DateTo, model.DateFrom);
            }
        }

        /// <summary>
        /// Intermediate projection that gives the per-patient aggregates names, so the later Where
        /// and OrderBy clauses can filter and sort on them inside the same query.
        /// </summary>
        private sealed class InactivePatientRow
        {
            public int PatientId { get; init; }
            public int Code { get; init; }
            public string FullName { get; init; }
            public string Mobile { get; init; }
            public string Mobile2 { get; init; }
            public string Email { get; init; }
            public DateTime? LastOverallProcedureDate { get; init; }
            public DateTime? LastProcedureDate { get; init; }
            public float TotalCost { get; init; }
            public float TotalPaid { get; init; }
        }

        /// <summary>
        /// Selects patients whose latest matching procedure falls inside the window. With the
        /// advanced filter the window is DateFrom to DateTo inclusive; otherwise it is anything up
        /// to the end of the day InactiveMonths ago. Example: now 15 July and 6 months give a
        /// cutoff of 15 January at 23:59:59.999, so a last visit on 20 January excludes the
        /// patient. Patients with no matching procedures have no date and are always excluded.
        /// </summary>
        private IQueryable<InactivePatientRow> GenerateInactivePatientReportQuery(InactivePatientSearchModel model, int clinicId)
        {
            DateTime lastVisitTo;
            DateTime? lastVisitFrom = null;

            if (model.UseAdvancedDateFilter)
            {
                // The null-forgiving reads rely on `NormalizeInactivePatientSearch` having filled
                // both dates whenever the advanced filter is on.
                lastVisitFrom = model.DateFrom!.Value;
                lastVisitTo = model.DateTo!.Value;
            }
            else
            {
                // The cutoff is based on UTC now, shifted back by whole calendar months.
                var cutoff = DateTime.UtcNow.AddMonths(-model.InactiveMonths);
                lastVisitTo = DateTimeHelper.ChangeTime(cutoff.Date, 23, 59, 59, 999).Value;
            }

            // An empty list is treated the same as a null one, meaning no restriction on
            // operations or categories.
            var hasOperationFilter = (model.OperationList != null && model.OperationList.Count > 0) ||
                         (model.OperationCategoryList != null && model.OperationCategoryList.Count > 0);

            // Each aggregate is computed only over the patient's operation records that pass the
            // operation and category lists; a record with no category never passes a non-empty
            // category list. The casts to nullable types make Max and Sum over an empty set yield
            // null instead of failing, and `?? 0` then turns an empty sum into zero. TotalPaid
            // sums the receipts of the same filtered records.
            var query = _db.Patients
                .Where(p => p.ClinicId == clinicId)
                .Select(p => new InactivePatientRow
                {
                    PatientId = p.PatientId,
                    Code = p.Code,
                    FullName = p.FullName,
                    Mobile = p.Mobile,
                    Mobile2 = p.Mobile2,
                    Email = p.Email,
                    LastOverallProcedureDate = p.OperationRecord
                    .Where(o =>
                        (model.OperationList == null || model.OperationList.Count == 0 || model.OperationList.Contains(o.OperationId)) &&
                        (model.OperationCategoryList == null || model.OperationCategoryList.Count == 0 || (o.Operation.OperationCategoryId != null && model.OperationCategoryList.Contains(o.Operation.OperationCategoryId.Value))))
                        .Max(o => (DateTime?)o.OperationDate),
                    LastProcedureDate = p.OperationRecord
                    .Where(o =>
                        (model.OperationList == null || model.OperationList.Count == 0 || model.OperationList.Contains(o.OperationId)) &&
                        (model.OperationCategoryList == null || model.OperationCategoryList.Count == 0 || (o.Operation.OperationCategoryId != null && model.OperationCategoryList.Contains(o.Operation.OperationCategoryId.Value))))
                        .Max(o => (DateTime?)o.OperationDate),
                    TotalCost = p.OperationRecord
                    .Where(o =>
                        (model.OperationList == null || model.OperationList.Count == 0 || model.OperationList.Contains(o.OperationId)) &&
                        (model.OperationCategoryList == null || model.OperationCategoryList.Count == 0 || (o.Operation.OperationCategoryId != null && model.OperationCategoryList.Contains(o.Operation.OperationCategoryId.Value))))
                    .Sum(o => (float?)o.FinalTotal) ?? 0,
                    TotalPaid = p.OperationRecord
                    .Where(o =>
                        (model.OperationList == null || model.OperationList.Count == 0 || model.OperationList.Contains(o.OperationId)) &&
                        (model.OperationCategoryList == null || model.OperationCategoryList.Count == 0 || (o.Operation.OperationCategoryId != null && model.OperationCategoryList.Contains(o.Operation.OperationCategoryId.Value))))
                    .SelectMany(o => o.OperationRecordReceipt).Sum(r => (float?)r.Paid) ?? 0
                })
                .Where(x => x.LastOverallProcedureDate.HasValue
                    && x.LastOverallProcedureDate.Value <= lastVisitTo
                    && (!lastVisitFrom.HasValue || x.LastOverallProcedureDate.Value >= lastVisitFrom.Value));

            // With an operation or category filter, a patient must also have a positive cost on
            // the matching records, so matches whose records total zero are dropped.
            if (hasOperationFilter)
            { 
                query = query.Where(x => x.TotalCost > 0);
            }

            // Both paid bounds are inclusive and independent, so either one can be given alone.
            if (model.TotalPaidFrom.HasValue)
            {
                query = query.Where(x => x.TotalPaid >= model.TotalPaidFrom.Value);
            }

            if (model.TotalPaidTo.HasValue)
            {
                query = query.Where(x => x.TotalPaid <= model.TotalPaidTo.Value);
            }

            // The largest outstanding balance comes first: cost 500 with 200 paid (300 open) sorts
            // before cost 900 with 800 paid (100 open).
            return query.OrderByDescending(x => x.TotalCost - x.TotalPaid);
        }

        /// <summary>
        /// Builds one sheet named "data". Row 1 holds a title merged across the nine columns, row 2
        /// holds the headers, and data starts at row 3. Only lang exactly "ar" switches to Arabic
        /// labels, right-to-left layout and the spaced date pattern; "AR" or "ar-EG" give the
        /// English layout.
        /// </summary>
        public static void ExportReportToExcel(List<InactivePatientReportViewModel> data, string filePath, string lang)
        {
            var isArabic = lang == "ar";

            using var workbook = new ClosedXML.Excel.XLWorkbook();

            var ws = workbook.Worksheets.Add("data");
            if (isArabic)
                ws.RightToLeft = true;

            int row = 1;
            ws.Cell(row, 1).Value = isArabic ? "تقرير المرضى الغير نشطين" : "Inactive Patient Report";
            ws.Range(row, 1, row, 9).Merge();
            var titleCell = ws.Cell(row, 1);
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.FontSize = 24;
            titleCell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGreen;
            titleCell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            row++;

            ws.Cell(row, 1).Value = isArabic ? "الرقم" : "ID";
            ws.Cell(row, 2).Value = isArabic ? "الكود" : "Code";
            ws.Cell(row, 3).Value = isArabic ? "الاسم الكامل" : "Full Name";
            ws.Cell(row, 4).Value = isArabic ? "الموبايل 1" : "Mobile 1";
            ws.Cell(row, 5).Value = isArabic ? "الموبايل 2" : "Mobile 2";
            ws.Cell(row, 6).Value = isArabic ? "البريد الالكتروني" : "Email";
            ws.Cell(row, 7).Value = isArabic ? "تاريخ آخر إجراء" : "Last Procedure Date";
            ws.Cell(row, 8).Value = isArabic ? "إجمالى التكلفة" : "Total Cost";
            ws.Cell(row, 9).Value = isArabic ? "إجمالى المدفوع" : "Total Paid";

            var range = ws.Range(row, 1, row, 9);
            range.Style.Font.Bold = true;
            range.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
            range.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            range.Style.Font.FontSize = 18;

            // Freezing at row 2 keeps both the title and the header visible while scrolling, and
            // the header row is also repeated on every printed page.
            ws.SheetView.FreezeRows(row);
            ws.PageSetup.SetRowsToRepeatAtTop($"{row}:{row}");

            // A new ar-EG instance is writable, so its NumberFormat can be changed below. The
            // invariant culture is read-only and is therefore only used in the branch that leaves
            // it untouched.
            var culture = isArabic
                ? new System.Globalization.CultureInfo("ar-EG")
                : System.Globalization.CultureInfo.InvariantCulture;

            if (isArabic)
            {
                culture.NumberFormat.NativeDigits = new[]
                {
                "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩"
            };
                culture.NumberFormat.DigitSubstitution = System.Globalization.DigitShapes.NativeNational;
            }

            for (int i = 0; i < data.Count; i++)
            {
                // Data row i goes to sheet row i + 3, so the first item lands on row 3, directly
                // below the header.
                int r = i + row + 1;

                var item = data[i];

                ws.Cell(r, 1).Value = item.PatientId;
                ws.Cell(r, 2).Value = item.Code;
                ws.Cell(r, 3).Value = item.FullName;
                ws.Cell(r, 4).Value = item.Mobile;
                ws.Cell(r, 5).Value = item.Mobile2;
                ws.Cell(r, 6).Value = item.Email;

                // The date is written as formatted text rather than as an Excel date value, so the
                // cell holds the string, for example "05/03/2024".
                ws.Cell(r, 7).SetValue(
    item.LastProcedureDate?.ToString(
        isArabic ? "dd / MM / yyyy" : "dd/MM/yyyy",
        culture));

                ws.Cell(r, 7).Style.Alignment.Horizontal =
                    isArabic
                        ? ClosedXML.Excel.XLAlignmentHorizontalValues.Right
                        : ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

                ws.Cell(r, 8).Value = item.TotalCost;
                // Two decimals with thousands separators, so 12345.5 displays as 12,345.50.
                ws.Cell(r, 8).Style.NumberFormat.Format = "#,##0.00";

                ws.Cell(r, 9).Value = item.TotalPaid;
                ws.Cell(r, 9).Style.NumberFormat.Format = "#,##0.00";

                // Every cell of the row is aligned with the reading direction: right for Arabic,
                // left otherwise.
                for (int col = 1; col <= 9; col++)
                {
                    ws.Cell(r, col).Style.Alignment.Horizontal =
                        isArabic
                            ? ClosedXML.Excel.XLAlignmentHorizontalValues.Right
                            : ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
                }
            }

            // Columns are auto-fitted only after all rows are written so that the widths cover the
            // data. The filter spans the header row through the last data row; ten items give rows
            // 2 to 12, and no items give the header row alone.
            ws.Columns().AdjustToContents();
            ws.Range(row, 1, row + data.Count, 9).SetAutoFilter();

            // &P and &N are Excel header codes for the current page and the total page count. The
            // date on the left uses the server's local time, unlike the UTC times used elsewhere
            // here.
            ws.PageSetup.Header.Right.AddText("Page &P of &N");
            ws.PageSetup.Header.Left.AddText(
    DateTime.Now.ToString(
        isArabic ? "dd / MM / yyyy" : "dd/MM/yyyy",
        culture));

            // Writes the file to the given path; the using declaration disposes the workbook when
            // the method returns.
            workbook.SaveAs(filePath);
        }



    }
}
