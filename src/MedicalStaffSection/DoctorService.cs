/*
 * Manages a clinic's doctors and everything attached to them: fee ratios per operation, operation
 * durations, weekly working times, working-time exceptions, medical specialities, and the doctor's
 * login account. Every query is scoped by clinicId. Writes go through the shared EF Core context,
 * and the multi-table writes (Insert, Edit, Delete) run inside an explicit database transaction
 * that is rolled back on any exception. Insert and Edit end by calling GetById, so callers get
 * back the fully assembled view model rather than the raw entity. Failures are passed to LogError
 * and reported to the caller as null or false instead of being thrown.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicModel.MedicalStaffSection;
using ClinicService.ClinicUserSection;
using Chronicle.Services;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCommonHelper.MedicalStaffSection;
using HealthyPlusModel;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusCore.Models.MedicalStaffSection;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCommonHelper;
using ClosedXML.Excel;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCommonHelper.PatientSection;

namespace ClinicService.MedicalStaffSection
{
    /// <summary>
    /// Builds on BaseBusinessService, which supplies Mapper, LogError, NextCode, ClinicConfig and
    /// the base Edit and GetById used below. The extra helpers cover searching, permission checks,
    /// report paths and password generation.
    /// </summary>
    public class DoctorService(HealthyPlusContext db,
         IExternalApiLoggingService externalLogService,
         IMapper mapper,
         IDoctorCommonHelper doctorCommonHelper,
         IClinicUserService clinicUserService,
         IErrorLoggingService errorLogger,
         IHttpContextAccessor httpContextAccessor,
         IMessageHelper messageHelper,
         IFileHelper fileHelper,
         IPatientCommonHelper patientCommonHelper
        ) : BaseBusinessService<Doctor, DoctorViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor), IDoctorService
    {
        /// <summary>
        /// Search and SearchByTerm pass their work to this helper once the calling user's
        /// restrictions are known.
        /// </summary>
        private readonly IDoctorCommonHelper _doctorCommonHelper = doctorCommonHelper;
        /// <summary>
        /// Supplies the restricted doctor id and the patient-number permission for the calling
        /// clinic user.
        /// </summary>
        private readonly IClinicUserService _clinicUserService = clinicUserService;
        /// <summary>
        /// Gives ExportDoctorsLoginCredentials the path where its Excel file is written.
        /// </summary>
        private readonly IFileHelper _fileHelper = fileHelper;
        /// <summary>
        /// Used here only to generate the temporary passwords in ExportDoctorsLoginCredentials.
        /// </summary>
        private readonly IPatientCommonHelper patientCommonHelper = patientCommonHelper;

        /// <summary>
        /// Overrides the inherited listing so that every call throws, whatever the arguments.
        /// Doctor lists come from Search and SearchByTerm, which apply the user's doctor
        /// restriction.
        /// </summary>
        public override Task<List<DoctorViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Adds several doctors in one SaveChanges call. Because EF Core saves a batch as a unit, a
        /// failure stores none of them, and the method returns false after logging the list.
        /// </summary>
        public async Task<bool> InsertList(List<DoctorViewModel> list, int clinicId, string clinicUserId)
        {
            try
            {
                List<Doctor> doctorList = new List<Doctor>();
                // NextCode is called only once, and the batch numbers up from its result. For
                // example, if it returns 12, three items get codes 12, 13 and 14.
                int code = await NextCode(clinicId);
                int i = 0;
                foreach (DoctorViewModel item in list)
                {
                    Doctor doctor = Mapper.Map<Doctor>(item);
                    doctor.ClinicId = clinicId;
                    doctor.CreatedDate = DateTime.UtcNow;
                    doctor.CreatedId = clinicUserId;
                    doctor.Code = code + i;
                    doctorList.Add(doctor);
                    i++;
                }
                await db.Doctors.AddRangeAsync(doctorList);
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, list);
                return false;
            }
        }

        /// <summary>
        /// Loads one doctor of the given clinic and fills in the child collections, the login
        /// summary and the specialities. Returns null if the doctor is missing, the mapping yields
        /// nothing, or any query throws.
        /// </summary>
        public override async Task<DoctorViewModel> GetById(int id, int clinicId, string clinicUserId)
        {

            try
            {
                var doctor = await db.Doctors.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == id);
                if (doctor == null)
                {
                    return null;
                }
                var doc = Mapper.Map<DoctorViewModel>(doctor);
                if (doc == null)
                {
                    return null;
                }
                // Operation and OperationCategory are eager-loaded so the mapped ratio view models
                // can carry their details. The other child lists need no includes.
                var DoctorOperationRatioList = await db.DoctorOperationRatios.Include(s => s.Operation).Include(s => s.OperationCategory).Where(s => s.DoctorId == doc.DoctorId && s.ClinicId == clinicId).ToListAsync();
                doc.DoctorOperationRatio = Mapper.Map<List<DoctorOperationRatioViewModel>>(DoctorOperationRatioList);
                var DoctorOperationTimeList = await db.DoctorOperationTimes.Where(s => s.DoctorId == doc.DoctorId && s.ClinicId == clinicId).ToListAsync();
                doc.DoctorOperationTime = Mapper.Map<List<DoctorOperationTimeViewModel>>(DoctorOperationTimeList);

                var DoctorWorkingTimeList = await db.DoctorWorkingTimes.Where(s => s.DoctorId == doc.DoctorId && s.ClinicId == clinicId).ToListAsync();
                doc.DoctorWorkingTime = Mapper.Map<List<DoctorWorkingTimeViewModel>>(DoctorWorkingTimeList);

                var DoctorWorkingTimeExceptionList = await db.DoctorWorkingTimeExceptions.Where(s => s.DoctorId == doc.DoctorId && s.ClinicId == clinicId).ToListAsync();
                doc.DoctorWorkingTimeException = Mapper.Map<List<DoctorWorkingTimeExceptionViewModel>>(DoctorWorkingTimeExceptionList);

                // Only a login that is not soft-deleted is reported. If there is none,
                // DoctorUserObj and EnableDoctorToShowPatientNumber keep whatever the mapping gave
                // them.
                var doctorUser = await db.DoctorUsers.FirstOrDefaultAsync(s => s.DoctorId == doctor.DoctorId && s.ClinicId == clinicId && s.IsDeleted == false);
                if (doctorUser != null)
                {
                    // Exposes just the user name and registration date of the login, never the
                    // password hash or other identity fields.
                    doc.DoctorUserObj = new
                    {
                        doctorUser.UserName,
                        doctorUser.RegisterDate
                    };
                    doc.EnableDoctorToShowPatientNumber = doctorUser.EnableDoctorToShowPatientNumber;
                }

                // Specialities are matched on DoctorId alone. The result is a list of the
                // MedicalSpeciality values, not the link rows.
                var medicalSpecialityList = await db.DoctorMedicalSpecialities
                    .Where(s => s.DoctorId == id)
                    .Select(s => s.MedicalSpeciality)
                    .ToListAsync();
                doc.DoctorMedicalSpecialityList = medicalSpecialityList;

                return doc;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }


        /// <summary>
        /// Creates a doctor together with all of its child rows in one transaction. On success it
        /// returns the reloaded doctor through GetById. On failure it rolls back, logs the model
        /// and returns null.
        /// </summary>
        public override async Task<DoctorViewModel> Insert(DoctorViewModel model, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                Doctor doctor = Mapper.Map<Doctor>(model);
                doctor.ClinicId = clinicId;
                doctor.CreatedDate = DateTime.UtcNow;
                doctor.CreatedId = clinicUserId;
                // The doctor's own code comes from the Doctor sequence. Each child table below
                // gets its starting code from its own NextCode call.
                doctor.Code = await NextCode(clinicId);
                int code = 1, i = 0;

                // Codes in each child section count up from the value NextCode returned for that
                // table, offset by the running counter i. With NextCode returning 5 and i at 0,
                // two ratios get 5 and 6.
                code = await NextCode<DoctorOperationRatio>(clinicId);
                if (model.DoctorOperationRatio != null && model.DoctorOperationRatio.Count > 0)
                {
                    foreach (DoctorOperationRatioViewModel item in model.DoctorOperationRatio)
                    {
                        DoctorOperationRatio operation = Mapper.Map<DoctorOperationRatio>(item);
                        operation.ClinicId = clinicId;
                        // DoctorId is read before the doctor has been saved. The rows are also
                        // added to the doctor's navigation collection, and that is how EF Core
                        // links their foreign key when the doctor is inserted.
                        operation.DoctorId = doctor.DoctorId;
                        operation.CreatedDate = DateTime.UtcNow;
                        operation.CreatedId = clinicUserId;
                        operation.Code = code + i;
                        doctor.DoctorOperationRatio.Add(operation);
                        i++;
                    }
                }

                code = await NextCode<DoctorOperationTime>(clinicId);
                if (model.DoctorOperationTime != null && model.DoctorOperationTime.Count > 0)
                {
                    foreach (DoctorOperationTimeViewModel item in model.DoctorOperationTime)
                    {
                        DoctorOperationTime operation = Mapper.Map<DoctorOperationTime>(item);
                        operation.ClinicId = clinicId;
                        operation.DoctorId = doctor.DoctorId;
                        operation.CreatedDate = DateTime.UtcNow;
                        operation.CreatedId = clinicUserId;
                        operation.Code = code + i;
                        doctor.DoctorOperationTime.Add(operation);
                        i++;
                    }
                }

                code = await NextCode<DoctorWorkingTime>(clinicId);
                if (model.DoctorWorkingTime != null && model.DoctorWorkingTime.Count > 0)
                {
                    foreach (DoctorWorkingTimeViewModel item in model.DoctorWorkingTime)
                    {
                        DoctorWorkingTime operation = Mapper.Map<DoctorWorkingTime>(item);
                        operation.ClinicId = clinicId;
                        operation.DoctorId = doctor.DoctorId;
                        operation.CreatedDate = DateTime.UtcNow;
                        operation.CreatedId = clinicUserId;
                        operation.Code = code + i;
                        doctor.DoctorWorkingTime.Add(operation);
                        i++;
                    }
                }

                code = await NextCode<DoctorWorkingTimeException>(clinicId);
                if (model.DoctorWorkingTimeException != null && model.DoctorWorkingTimeException.Count > 0)
                {
                    foreach (DoctorWorkingTimeExceptionViewModel item in model.DoctorWorkingTimeException)
                    {
                        DoctorWorkingTimeException operation = Mapper.Map<DoctorWorkingTimeException>(item);
                        operation.ClinicId = clinicId;
                        operation.DoctorId = doctor.DoctorId;
                        operation.CreatedDate = DateTime.UtcNow;
                        operation.CreatedId = clinicUserId;
                        operation.Code = code + i;
                        doctor.DoctorWorkingTimeException.Add(operation);
                        i++;
                    }
                }

                // Each value in DoctorMedicalSpecialityList becomes one link row. Setting the
                // Doctor navigation ties the row to the new doctor before its key exists.
                if (model.DoctorMedicalSpecialityList != null && model.DoctorMedicalSpecialityList.Count > 0)
                {
                    foreach (var specialityId in model.DoctorMedicalSpecialityList)
                    {
                        doctor.DoctorMedicalSpeciality.Add(new DoctorMedicalSpeciality
                        {
                            DoctorId = doctor.DoctorId,
                            MedicalSpeciality = specialityId,
                            Doctor = doctor
                        });
                    }
                }

                // A single AddAsync on the doctor also adds every child reached through its
                // navigation collections. All of them are written by this one SaveChanges.
                await db.Doctors.AddAsync(doctor);
                await db.SaveChangesAsync();
                // The commit must come before GetById so the reload reads committed data. Once
                // committed, the rows cannot be rolled back by the catch block below.
                await transaction.CommitAsync();

                // The returned model is built from the stored rows, so it includes generated ids
                // and codes as well as the speciality and login details.
                return await GetById(doctor.DoctorId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Rolling back undoes the doctor and child inserts that were sent to the database
                // inside this transaction.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                // The finally block runs on every path, including both returns, and releases the
                // transaction.
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Updates a doctor and reconciles each child collection by upserting the listed rows and
        /// removing the ids in the matching _Delete list. All of this runs in one transaction. A
        /// model without DoctorId returns null before any transaction is opened.
        /// </summary>
        public override async Task<DoctorViewModel> Edit(DoctorViewModel model, int clinicId, string clinicUserId)
        {
            if (!model.DoctorId.HasValue)
            {
                return null;
            }

            var transaction = db.Database.BeginTransaction();
            try
            {
                // The child collections and their delete lists are added to the inherited
                // skipedProperty list before base.Edit runs. The loops below then handle those
                // collections themselves.
                skipedProperty.AddRange(["DoctorOperationRatio",
                                         "DoctorOperationRatio_Delete" ,
                                         "DoctorUserObj" ,
                                         "DoctorOperationTime" ,
                                         "DoctorOperationTime_Delete" ,
                                         "DoctorWorkingTime" ,
                                         "DoctorWorkingTime_Delete" ,
                                         "DoctorWorkingTimeException" ,
                                         "DoctorWorkingTimeException_Delete",
                                         "DoctorMedicalSpeciality"
                                        ]);
                // If base.Edit gives back null, the exception sends control to the catch block,
                // which rolls back and returns null.
                var doc = await base.Edit(model, clinicId, clinicUserId) ?? throw new Exception("Doctor Not Found");

                if (model.DoctorOperationRatio != null && model.DoctorOperationRatio.Count > 0)
                {
                    foreach (DoctorOperationRatioViewModel item in model.DoctorOperationRatio)
                    {
                        // The lookup requires the clinic, this doctor and the row id to match. An
                        // item whose id is missing, or belongs to another doctor, is treated as
                        // new and inserted instead of updated.
                        var operation = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorOperationRatioId == item.DoctorOperationRatioId);
                        if (operation == null)
                        {
                            operation = Mapper.Map<DoctorOperationRatio>(item);
                            operation.ClinicId = clinicId;
                            operation.DoctorId = doc.DoctorId;
                            // New rows get a fresh code per item and are saved at once, inside the
                            // open transaction.
                            operation.Code = await NextCode<DoctorOperationRatio>(clinicId);
                            operation.CreatedId = clinicUserId;
                            operation.CreatedDate = DateTime.UtcNow;
                            await db.DoctorOperationRatios.AddAsync(operation);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            // Existing rows are tracked, so these assignments are written by the
                            // SaveChanges near the end of the method.
                            operation.OperationId = item.OperationId;
                            operation.DoctorRatio = item.DoctorRatio;
                            operation.CenterRatio = item.CenterRatio;
                            operation.OperationCategoryId = item.OperationCategoryId;
                            operation.ModifiedId = clinicUserId;
                            operation.ModifiedDate = DateTime.UtcNow;
                        }
                    }
                }

                // Delete ids that do not match a row of this doctor in this clinic are skipped
                // without error.
                if (model.DoctorOperationRatio_Delete != null && model.DoctorOperationRatio_Delete.Count > 0)
                {
                    foreach (var item in model.DoctorOperationRatio_Delete)
                    {
                        var DoctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorOperationRatioId == item);
                        if (DoctorOperationRatio != null)
                        {
                            db.DoctorOperationRatios.Remove(DoctorOperationRatio);
                        }
                    }
                }

                // Same upsert rule as the ratios. An update copies only the operation, minutes and
                // category.
                if (model.DoctorOperationTime != null && model.DoctorOperationTime.Count > 0)
                {
                    foreach (DoctorOperationTimeViewModel item in model.DoctorOperationTime)
                    {
                        var operation = await db.DoctorOperationTimes.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorOperationTimeId == item.DoctorOperationTimeId);
                        if (operation == null)
                        {
                            operation = Mapper.Map<DoctorOperationTime>(item);
                            operation.ClinicId = clinicId;
                            operation.DoctorId = doc.DoctorId;
                            operation.Code = await NextCode<DoctorOperationTime>(clinicId);
                            operation.CreatedId = clinicUserId;
                            operation.CreatedDate = DateTime.UtcNow;
                            await db.DoctorOperationTimes.AddAsync(operation);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            operation.OperationId = item.OperationId;
                            operation.TimePerMinute = item.TimePerMinute;
                            operation.OperationCategoryId = item.OperationCategoryId;
                            operation.ModifiedId = clinicUserId;
                            operation.ModifiedDate = DateTime.UtcNow;
                        }
                    }
                }

                // Removes listed operation times that belong to this doctor. Ids that match
                // nothing are ignored.
                if (model.DoctorOperationTime_Delete != null && model.DoctorOperationTime_Delete.Count > 0)
                {
                    foreach (var item in model.DoctorOperationTime_Delete)
                    {
                        var DoctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorOperationTimeId == item);
                        if (DoctorOperationTime != null)
                        {
                            db.DoctorOperationTimes.Remove(DoctorOperationTime);
                        }
                    }
                }

                // Working times follow the same upsert rule. BranchId is set explicitly both on
                // insert and on update.
                if (model.DoctorWorkingTime != null && model.DoctorWorkingTime.Count > 0)
                {
                    foreach (DoctorWorkingTimeViewModel item in model.DoctorWorkingTime)
                    {
                        var operation = await db.DoctorWorkingTimes.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorWorkingTimeId == item.DoctorWorkingTimeId);
                        if (operation == null)
                        {
                            operation = Mapper.Map<DoctorWorkingTime>(item);
                            operation.ClinicId = clinicId;
                            operation.DoctorId = doc.DoctorId;
                            operation.Code = await NextCode<DoctorWorkingTime>(clinicId);
                            operation.CreatedId = clinicUserId;
                            operation.CreatedDate = DateTime.UtcNow;
                            operation.BranchId = item.BranchId;
                            await db.DoctorWorkingTimes.AddAsync(operation);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            operation.StartTime = item.StartTime;
                            operation.EndTime = item.EndTime;
                            operation.BranchId = item.BranchId;
                            operation.ModifiedId = clinicUserId;
                            operation.ModifiedDate = DateTime.UtcNow;
                        }
                    }
                }

                // Removes listed working times of this doctor. Ids that match nothing are ignored.
                if (model.DoctorWorkingTime_Delete != null && model.DoctorWorkingTime_Delete.Count > 0)
                {
                    foreach (var item in model.DoctorWorkingTime_Delete)
                    {
                        var DoctorWorkingTime = await db.DoctorWorkingTimes.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorWorkingTimeId == item);
                        if (DoctorWorkingTime != null)
                        {
                            db.DoctorWorkingTimes.Remove(DoctorWorkingTime);
                        }
                    }
                }

                // Exceptions follow the same upsert rule. On update, the dates pass through
                // DateTimeHelper.ResetTime before they are stored.
                if (model.DoctorWorkingTimeException != null && model.DoctorWorkingTimeException.Count > 0)
                {
                    foreach (DoctorWorkingTimeExceptionViewModel item in model.DoctorWorkingTimeException)
                    {
                        var operation = await db.DoctorWorkingTimeExceptions.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorWorkingTimeExceptionId == item.DoctorWorkingTimeExceptionId);
                        if (operation == null)
                        {
                            operation = Mapper.Map<DoctorWorkingTimeException>(item);
                            operation.ClinicId = clinicId;
                            // The entity's DoctorId is not nullable here. A missing id on the
                            // edited doctor throws, which rolls back the whole edit.
                            operation.DoctorId = doc.DoctorId ?? throw new Exception("DoctorId is missing");
                            operation.Code = await NextCode<DoctorWorkingTimeException>(clinicId);
                            operation.CreatedId = clinicUserId;
                            operation.CreatedDate = DateTime.UtcNow;
                            await db.DoctorWorkingTimeExceptions.AddAsync(operation);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            operation.BranchId = item.BranchId;
                            operation.DateTo = DateTimeHelper.ResetTime(item.DateTo);
                            operation.DateFrom = DateTimeHelper.ResetTime(item.DateFrom);
                            operation.IsCancelled = item.IsCancelled;
                            operation.StartTime = item.StartTime;
                            operation.EndTime = item.EndTime;
                            operation.Notes = item.Notes;
                            operation.ModifiedId = clinicUserId;
                            operation.ModifiedDate = DateTime.UtcNow;
                        }
                    }
                }

                // Removes listed working-time exceptions of this doctor. Ids that match nothing
                // are ignored.
                if (model.DoctorWorkingTimeException_Delete != null && model.DoctorWorkingTimeException_Delete.Count > 0)
                {
                    foreach (var item in model.DoctorWorkingTimeException_Delete)
                    {
                        var DoctorWorkingTimeException = await db.DoctorWorkingTimeExceptions.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId && s.DoctorWorkingTimeExceptionId == item);
                        if (DoctorWorkingTimeException != null)
                        {
                            db.DoctorWorkingTimeExceptions.Remove(DoctorWorkingTimeException);
                        }
                    }
                }

                // Keeps the login's email in step with the doctor's email. A null email gives a
                // null NormalizedEmail through the ?. operator.
                var doctoruUser = await db.DoctorUsers.Where(s => s.ClinicId == clinicId && s.DoctorId == doc.DoctorId).FirstOrDefaultAsync();
                if (doctoruUser != null)
                {
                    doctoruUser.Email = doc.Email;
                    doctoruUser.NormalizedEmail = doc.Email?.ToUpper();
                }

                // A null list leaves specialities unchanged. A non-null list becomes the exact
                // set: for example, stored {1,2} and sent {2,3} adds 3 and removes 1, and an empty
                // list removes them all.
                if (model.DoctorMedicalSpecialityList != null)
                {
                    foreach (var specialityId in model.DoctorMedicalSpecialityList)
                    {
                        // Speciality link rows are matched by DoctorId and speciality only,
                        // without a clinic filter.
                        var existingSpeciality = await db.DoctorMedicalSpecialities
                            .Where(s => s.MedicalSpeciality == specialityId && s.DoctorId == model.DoctorId)
                            .FirstOrDefaultAsync();

                        if (existingSpeciality == null)
                        {
                            await db.DoctorMedicalSpecialities.AddAsync(new DoctorMedicalSpeciality
                            {
                                DoctorId = model.DoctorId.Value,
                                MedicalSpeciality = specialityId,
                            });
                            await db.SaveChangesAsync();
                        }
                    }

                    // This query runs after the loop's inserts have been saved, so only values
                    // that are absent from the sent list are removed.
                    var toRemove = await db.DoctorMedicalSpecialities
                        .Where(s => s.DoctorId == model.DoctorId && !model.DoctorMedicalSpecialityList.Contains(s.MedicalSpeciality))
                        .ToListAsync();

                    db.DoctorMedicalSpecialities.RemoveRange(toRemove);
                }
                // Writes the tracked updates and removals from all sections before the commit.
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                // DoctorId was checked on the model at entry. This check concerns the id returned
                // by base.Edit.
                if (!doc.DoctorId.HasValue)
                {
                    return null;
                }
                return await GetById(doc.DoctorId.Value, clinicId, clinicUserId);

            }
            catch (Exception ex)
            {
                // Rolls back everything, including the rows that were saved early inside the
                // loops.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Removes a doctor together with its ratios, operation times, working times, exceptions
        /// and speciality links. All removals are saved in one SaveChanges within a transaction.
        /// Returns false when the doctor is not found or on any error.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // This is the two-argument GetById from the base class, not the override above.
                // Its result is what db.Doctors.Remove receives further down.
                var data = await GetById(id, clinicId);
                if (data == null)
                {
                    return false;
                }

                // The child rows are loaded and marked for removal before the doctor, so all of
                // them go out in the same SaveChanges.
                var relatedRows = await db.DoctorOperationRatios.Where(s => s.ClinicId == clinicId && s.DoctorId == id).ToListAsync();
                db.DoctorOperationRatios.RemoveRange(relatedRows);

                var relatedRows2 = await db.DoctorOperationTimes.Where(s => s.ClinicId == clinicId && s.DoctorId == id).ToListAsync();
                db.DoctorOperationTimes.RemoveRange(relatedRows2);

                var relatedRows3 = await db.DoctorWorkingTimes.Where(s => s.ClinicId == clinicId && s.DoctorId == id).ToListAsync();
                db.DoctorWorkingTimes.RemoveRange(relatedRows3);

                var relatedRows4 = await db.DoctorWorkingTimeExceptions.Where(s => s.ClinicId == clinicId && s.DoctorId == id).ToListAsync();
                db.DoctorWorkingTimeExceptions.RemoveRange(relatedRows4);

                // Speciality links are selected by DoctorId only.
                var relatedMedicalSpecialities = await db.DoctorMedicalSpecialities
                    .Where(s => s.DoctorId == id)
                    .ToListAsync();
                db.DoctorMedicalSpecialities.RemoveRange(relatedMedicalSpecialities);

                db.Doctors.Remove(data);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back any part of the delete that already reached the database.
                await transaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }

        }

        /// <summary>
        /// Works out the caller's restricted doctor id and whether the caller holds
        /// ViewPatientNumber permission for doctors, then passes both to the common helper's
        /// Search. Returns null on error.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(DoctorSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                var restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                var showPatientNumber = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Doctor, PermissionTypeEnum.ViewPatientNumber);
                return await _doctorCommonHelper.Search(model, clinicId, false, false, restrictedDoctorId, showPatientNumber);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }

        }

        /// <summary>
        /// Looks up doctors by a search term for the caller, applying the same restricted doctor id
        /// as Search. The includeIds string is passed on as it is.
        /// </summary>
        public async Task<dynamic> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId)
        {
            try
            {
                var restrictedDoctorId = await _clinicUserService.GetRestrictedDoctorIdAsync(clinicUserId);
                return await _doctorCommonHelper.SearchByTerm(term, includeIds, clinicId, false,restrictedDoctorId);
            }
            catch (Exception ex)
            {
                await LogError(ex, term);
                return null;
            }
        }

        /// <summary>
        /// Flips EnableDoctorToShowPatientNumber on the doctor's active login. It does nothing and
        /// returns false when the clinic's doctor config has ShowPatientNumber turned off.
        /// </summary>
        public async Task<bool> ToggelDoctorToShowPatientNumber(int doctorId, int clinicId, string clinicUserId)
        {
            try
            {
                DoctorConfig doctorConfig = await ClinicConfig<DoctorConfig>(clinicId, ClinicConfigTypeEnum.Doctor);
                if (!doctorConfig.ShowPatientNumber)
                {
                    return false;
                }


                // A doctor missing from this clinic, or a doctor without a non-deleted login,
                // throws. The catch block logs it and returns false.
                var doc = await db.Doctors
                    .FirstOrDefaultAsync(s => s.DoctorId == doctorId && s.ClinicId == clinicId) ?? throw new Exception("Doctor with id " + doctorId + " Not Found");

                var docUser = await db.DoctorUsers
                    .FirstOrDefaultAsync(s => s.DoctorId == doc.DoctorId && s.IsDeleted == false) ?? throw new Exception("Doctor User with id " + doctorId + " Not Found");
                // The result only reports success, not the new state. Each successful call inverts
                // the flag.
                docUser.EnableDoctorToShowPatientNumber = !docUser.EnableDoctorToShowPatientNumber;
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, doctorId);
                return false;
            }
        }

        /// <summary>
        /// Creates or refreshes the login for one doctor of the clinic, provided the clinic's
        /// doctor config has EnableLogin set. Returns false if login is disabled, the doctor is
        /// missing, or anything throws, including a null Username.
        /// </summary>
        public async Task<bool> SetLoginCreditional(SetDoctorLoginCreditional model, int clinicId, string clinicUserId)
        {
            try
            {
                DoctorConfig doctorConfig = await ClinicConfig<DoctorConfig>(clinicId, ClinicConfigTypeEnum.Doctor);
                if (!doctorConfig.EnableLogin)
                {
                    return false;
                }
                // The stored user name is lowercase and the normalized name is its uppercase form.
                // For example, "DrSmith" is stored as "drsmith" and normalized as "DRSMITH".
                model.Username = model.Username.ToLower();

                var doc = await db.Doctors
                    .FirstOrDefaultAsync(s => s.DoctorId == model.DoctorId && s.ClinicId == clinicId);

                if (doc == null)
                {
                    return false;
                }
                // This lookup does not filter on IsDeleted, so a soft-deleted login is revived and
                // overwritten instead of a second one being created.
                var doctorUser = await db.DoctorUsers
                    .FirstOrDefaultAsync(s => s.DoctorId == doc.DoctorId);

                if (doctorUser != null)
                {
                    doctorUser.IsDeleted = false;
                    doctorUser.DeletedDate = null;
                    doctorUser.ModifiedId = clinicUserId;
                    doctorUser.ModifiedDate = DateTime.UtcNow;
                    // Only the hash from IdentityHelper.HashPassword is stored. The plain password
                    // in the model is not saved.
                    doctorUser.PasswordHash = IdentityHelper.HashPassword(model.Password);
                    doctorUser.NormalizedUserName = model.Username.ToUpper();
                    doctorUser.UserName = model.Username;
                    doctorUser.Email = doc.Email;
                    doctorUser.NormalizedEmail = doc.Email?.ToUpper();
                    await db.SaveChangesAsync();

                    return true;
                }
                // A new login starts with email and phone unconfirmed, and copies the doctor's
                // email and clinic.
                var newDoctorUser = new DoctorUser
                {
                    UserName = model.Username,
                    Email = doc.Email,
                    RegisterDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow,
                    PasswordHash = IdentityHelper.HashPassword(model.Password),
                    ClinicId = clinicId,
                    NormalizedUserName = model.Username.ToUpper(),
                    NormalizedEmail = doc.Email?.ToUpper(),
                    DoctorId = doc.DoctorId,
                    EmailConfirmed = false,
                    PhoneNumberConfirmed = false,
                    IsDeleted = false,
                };

                await db.DoctorUsers.AddAsync(newDoctorUser);
                await db.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return false;
            }
        }

        /// <summary>
        /// Replaces the password hash of the doctor's login in this clinic. Returns false when no
        /// login exists or its Id is null or empty.
        /// </summary>
        public async Task<bool> ChangePassword(ChangeDoctorLoginCreditional model, int clinicId, string clinicUserId)
        {
            try
            {
                var doctorUser = await db.DoctorUsers
                    .FirstOrDefaultAsync(s => s.DoctorId == model.DoctorId && s.ClinicId == clinicId);

                if (doctorUser == null || string.IsNullOrEmpty(doctorUser.Id))
                {
                    return false;
                }

                doctorUser.PasswordHash = IdentityHelper.HashPassword(model.NewPassword);
                doctorUser.ModifiedId = clinicUserId;
                doctorUser.ModifiedDate = DateTime.UtcNow;
                await db.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return false;
            }
        }

        /// <summary>
        /// Soft-deletes the doctor's login by setting IsDeleted and DeletedDate.
        /// SetLoginCreditional or the credentials export can bring the login back later.
        /// </summary>
        public async Task<bool> DeleteDoctorUser(int doctorId, int clinicId, string clinicUserId)
        {
            try
            {
                var doctorUser = await db.DoctorUsers
                    .FirstOrDefaultAsync(s => s.DoctorId == doctorId && s.ClinicId == clinicId);

                if (doctorUser == null || string.IsNullOrEmpty(doctorUser.Id))
                {
                    return false;
                }

                doctorUser.IsDeleted = true;
                doctorUser.DeletedDate = DateTime.UtcNow;
                await db.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, doctorId);
                return false;
            }
        }

        /// <summary>
        /// Assigns a fresh temporary password to every doctor matching the filters, creating any
        /// missing logins. It saves them all and writes the plain credentials to an Excel report,
        /// returning the file path. Returns null when login is disabled in the clinic config or on
        /// error.
        /// </summary>
        public async Task<string> ExportDoctorsLoginCredentials(DoctorSearchModel model, int clinicId, string clinicUserId, string lang)
        {

            try
            {
                DoctorConfig doctorConfig = await ClinicConfig<DoctorConfig>(clinicId, ClinicConfigTypeEnum.Doctor);
                if (!doctorConfig.EnableLogin)
                {
                    return null;
                }
                // Each filter applies only when its field in the search model is filled. Text
                // filters use Contains, so partial matches count, and Mobile, Telephone and Email
                // must also be non-empty on the doctor.
                var doctors = await db.Doctors
                    .Include(s => s.DoctorUser)
                    .Where(s => s.ClinicId == clinicId &&
                        (string.IsNullOrEmpty(model.DoctorName) || s.Name.Contains(model.DoctorName)) &&
                        (string.IsNullOrEmpty(model.Mobile) || (!string.IsNullOrEmpty(s.Mobile) && s.Mobile.Contains(model.Mobile))) &&
                        (string.IsNullOrEmpty(model.Telephone) || (!string.IsNullOrEmpty(s.Telephone) && s.Telephone.Contains(model.Telephone))) &&
                        (string.IsNullOrEmpty(model.Email) || (!string.IsNullOrEmpty(s.Email) && s.Email.Contains(model.Email))) &&
                        (model.GenderId == null || s.GenderId == model.GenderId) &&
                        (model.Code == null || s.Code == model.Code)
                    )
                    .OrderByDescending(s => s.Name)
                    .ToListAsync();

                var report = new List<DoctorLoginReport>();
                foreach (var doctor in doctors)
                {
                    // The user name is the trimmed mobile number, or "doctor" followed by the id
                    // when there is no mobile. For example, " 0100 " becomes "0100", and doctor 42
                    // with no mobile becomes "doctor42".
                    var username = !string.IsNullOrEmpty(doctor.Mobile) ? doctor.Mobile.Trim() : $"doctor{doctor.DoctorId}";
                    // Every matched doctor gets a new 8-character password, so running the export
                    // replaces the working password of each existing login.
                    var password = patientCommonHelper.GenerateTempPassword(8);

                    if (doctor.DoctorUser == null)
                    {
                        var newUser = new DoctorUser
                        {
                            UserName = username.ToLower(),
                            Email = doctor.Email,
                            RegisterDate = DateTime.UtcNow,
                            CreatedId = clinicUserId,
                            CreatedDate = DateTime.UtcNow,
                            PasswordHash = IdentityHelper.HashPassword(password),
                            ClinicId = clinicId,
                            NormalizedUserName = username.ToUpper(),
                            NormalizedEmail = doctor.Email?.ToUpper(),
                            DoctorId = doctor.DoctorId,
                            EmailConfirmed = false,
                            PhoneNumberConfirmed = false,
                            IsDeleted = false,
                        };

                        await db.DoctorUsers.AddAsync(newUser);
                    }
                    else
                    {
                        // A soft-deleted login is reactivated, so every doctor listed in the
                        // report can sign in.
                        if (doctor.DoctorUser.IsDeleted)
                        {
                            doctor.DoctorUser.IsDeleted = false;
                            doctor.DoctorUser.DeletedDate = null;
                        }
                        doctor.DoctorUser.ModifiedId = clinicUserId;
                        doctor.DoctorUser.ModifiedDate = DateTime.UtcNow;
                        doctor.DoctorUser.UserName = username.ToLower();
                        doctor.DoctorUser.NormalizedUserName = username.ToUpper();
                        doctor.DoctorUser.PasswordHash = IdentityHelper.HashPassword(password);
                    }

                    // The report keeps the plain password. The database holds only its hash, so
                    // this file is the one place the new passwords can be read.
                    report.Add(new DoctorLoginReport
                    {
                        DoctorName = doctor.Name,
                        Username = username,
                        Password = password,
                    });
                }
                // All new and changed logins are written in one save. It runs before the workbook
                // is written, so an exception while writing the file leaves the new hashes stored
                // and the method returns null.
                await db.SaveChangesAsync();
                var filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "ExportDoctorsLoginCredentials", "xlsx");

                ExportDoctorsLoginReportToExcel(report, filePath, lang);

                return filePath;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Writes the report as a single-sheet workbook: a merged title in row 1, column headers in
        /// row 2, and one doctor per row from row 3. Setting lang to "ar" only turns the sheet
        /// right-to-left; the title and the first header are fixed text in every case.
        /// </summary>
        public static void ExportDoctorsLoginReportToExcel(List<DoctorLoginReport> data, string filePath, string lang)
        {
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("Doctors");
            if (lang == "ar")
                ws.RightToLeft = true;

            int headerRow = 1;
            ws.Cell(headerRow, 1).Value = "تقرير حسابات الدكاترة";
            // The title is merged across the three data columns so it sits centred over the table.
            ws.Range(headerRow, 1, headerRow, 3).Merge();
            var title = ws.Cell(headerRow, 1);
            title.Style.Font.Bold = true;
            title.Style.Font.FontSize = 20;
            title.Style.Fill.BackgroundColor = XLColor.LightBlue;
            title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            headerRow++;
            ws.Cell(headerRow, 1).Value = "اسم الدكتور";
            ws.Cell(headerRow, 2).Value = "Username";
            ws.Cell(headerRow, 3).Value = "Password";

            var tableHeaderRange = ws.Range(headerRow, 1, headerRow, 3);
            tableHeaderRange.Style.Font.Bold = true;
            tableHeaderRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            tableHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            tableHeaderRange.Style.Font.FontSize = 14;


            // Freezing up to the header row keeps the title and column names visible while
            // scrolling.
            ws.SheetView.FreezeRows(headerRow);

            for (int i = 0; i < data.Count; i++)
            {
                // Data starts on the row after the header. With headerRow at 2, item 0 goes to row
                // 3 and item 4 to row 7.
                int row = i + headerRow + 1;
                var doctor = data[i];
                ws.Cell(row, 1).Value = doctor.DoctorName;
                ws.Cell(row, 2).Value = doctor.Username;
                ws.Cell(row, 3).Value = doctor.Password;
            }

            // Columns are sized after the data is filled, so the widths fit the longest name, user
            // name and password.
            ws.Columns().AdjustToContents();
            // The filter range runs from the header row to the last data row. With 5 doctors that
            // is rows 2 to 7 of columns 1 to 3; with an empty list it covers just the header.
            ws.Range(headerRow, 1, headerRow + data.Count, 3).SetAutoFilter();

            // The file is written to the given path, overwriting any existing file there, and the
            // using declaration disposes the workbook afterwards.
            workbook.SaveAs(filePath);
        }
    }
}
