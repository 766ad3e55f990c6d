/*
 * Works out what a doctor earns from a clinic's operation record, stores it on the record, and
 * keeps a matching doctor money transaction in step with it. It also offers a paged search over
 * the clinic's ratio rules and a list of every operation record id in a clinic. UpdateDoctorRatio
 * picks the first ratio rule from a chain of database lookups, from most to least specific. It
 * then pays the doctor either by laser pulses or by a percentage of net receipts, and saves the
 * record and its transaction together. Each method catches its own exceptions, logs them through
 * the base LogError, and returns false, null or an empty list.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.MedicalStaffSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.MedicalStaffSection
{
    /// <summary>
    /// Data access (db), code numbering (NextCode) and error logging (LogError) come from the base
    /// business service, so every query here runs on the shared context and is filtered by clinic
    /// id.
    /// </summary>
    public class DoctorOperationRatioService : BaseBusinessService<DoctorOperationRatio, DoctorOperationRatioViewModel>, IDoctorOperationRatioService
    {
        public DoctorOperationRatioService(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
            IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) :
            base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {

        }

        /// <summary>
        /// Returns false when the record is missing, when no ratio rule exists for the clinic, or
        /// when anything throws; otherwise it saves and returns true.
        /// </summary>
        public async Task<bool> UpdateDoctorRatio(int operationRecordId, int clinicId, string clinicUserId)
        {
            try
            {
                // Consumables, receipts and laser rows are loaded eagerly because the sums and the
                // pulse check below read these collections in memory.
                var op = await db.OperationRecords.Where(s => s.ClinicId == clinicId && s.OperationRecordId == operationRecordId).
                    Include(s => s.OperationRecordConsumable).Include(s => s.OperationRecordReceipt).
                    Include(s => s.DeviceLaser).FirstOrDefaultAsync();
                if (op == null)
                    return false;

                // A returned operation earns nothing, so any doctor money transactions for it are
                // deleted rather than updated, and the method stops before any ratio lookup.
                if (op.IsReturned)
                {
                    op.DoctorCost = 0;
                    var transactions = await db.DoctorMoneyTransactions.Where(s => s.ClinicId == clinicId && s.OperationRecordId == operationRecordId).ToListAsync();
                    if (transactions.Count > 0)
                        db.DoctorMoneyTransactions.RemoveRange(transactions);

                    await db.SaveChangesAsync();
                    return true;
                }

                //start calculating the amount
                var consumablePrice = op.OperationRecordConsumable.Sum(s => s.Price);
                var receiptPaid = op.OperationRecordReceipt.Sum(s => s.Paid);

                // The operation row is needed only for its category id, which the category-based
                // rule lookups below compare against.
                var operation = await db.Operations.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationId == op.OperationId);
                //fillter with doctor and category
                var doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                s.DoctorId == op.DoctorId && (s.OperationCategoryId == operation.OperationCategoryId || s.OperationCategoryId == null));

                //fillter with doctor and operation
                if (doctorOperationRatio == null)
                    doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                    s.DoctorId == op.DoctorId && (s.OperationId == op.OperationId || s.OperationId == null));

                //fillter just with category
                if (doctorOperationRatio == null)
                    doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                    s.DoctorId == null && (s.OperationCategoryId == operation.OperationCategoryId || s.OperationCategoryId == null));

                //fillter just with operation
                if (doctorOperationRatio == null)
                    doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                    s.DoctorId == null && (s.OperationId == op.OperationId || s.OperationId == null));

                //fillter just with doctor
                if (doctorOperationRatio == null)
                    doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                    s.DoctorId == op.DoctorId && s.OperationId == null && s.OperationCategoryId == null);

                //general ratio without doctor, operation or category
                if (doctorOperationRatio == null)
                    doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                    s.DoctorId == null && s.OperationId == null && s.OperationCategoryId == null);

                // Last resort: any ratio row of the clinic, whatever its doctor, operation or
                // category columns hold.
                if (doctorOperationRatio == null)
                    //using old system
                    doctorOperationRatio = await db.DoctorOperationRatios.FirstOrDefaultAsync(s => s.ClinicId == clinicId);

                var doctor = await db.Doctors.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                s.DoctorId == op.DoctorId);

                // With no rule at all, nothing is saved and the record keeps its earlier
                // DoctorCost.
                if (doctorOperationRatio == null)
                    return false;

                // The pulse method applies only when at least one laser row has a non-zero pulse
                // count and the doctor is set to be paid by pulses; otherwise the percentage
                // method runs.
                float doctorShare = 0;
                if (op.DeviceLaser.Any(d => d.PlusesOut != 0) &&
                   doctor?.RatioBasedPulsesNumber == true)
                {
                    // Calculate based on pulses
                    int totalPluses = op.DeviceLaser.Sum(s => s.PlusesOut);
                    // Pulse price times total pulses gives the gross amount, for example 2 × 500 =
                    // 1000. The doctor's pulse ratio, as a percentage divided by 100, is then
                    // applied to that gross amount.
                    float amount = (doctor?.PulsePrice ?? 0) * totalPluses;
                    float ratio = (doctor?.PulseRatio ?? 0) / 100;
                    doctorShare = (float)(amount * ratio);
                    op.DoctorCost = doctorShare;
                    op.CalculationMethodDoctorRatio = HealthyPlusCore.Enums.CalculationMethodDoctorRatioEnum.NumberOfOutputPulses;
                }
                else
                {
                    //calculate doctor cast
                    var nettEarned = receiptPaid - (consumablePrice * (doctorOperationRatio.IgnoreConsumables ? 0 : 1));

                    // Stays 0 and the share stays 0 when net earnings are zero or negative, so a
                    // loss never produces a negative doctor cost.
                    var selectedRatio = (float)0;
                    //don't calculate doctor cost for some operations
                    if (nettEarned > 0)
                    {
                        // Operations whose ids are in this fixed list, and rules whose doctor and
                        // center ratios are both 0, give a share of 0 even when net earnings are
                        // positive.
                        var exceptionOperationIds = new List<int> { 1051, 1040, 1015, 4207, 4224, 4225, 4226, 4227, 4200, 15, 32, 1021, 2090, 4214 };

                        if (exceptionOperationIds.Contains(op.OperationId) ||
                        (doctorOperationRatio.DoctorRatio == 0 && doctorOperationRatio.CenterRatio == 0))
                            doctorShare = 0;
                        else
                        {
                            // IsDoctorCase picks the doctor ratio, otherwise the center ratio.
                            // Example: paid 1000, consumables 200 (IgnoreConsumables false) give
                            // net 800, and with DoctorRatio 40 the share is 800 × 40 / 100 = 320.
                            selectedRatio = op.IsDoctorCase ? doctorOperationRatio.DoctorRatio : doctorOperationRatio.CenterRatio;
                            doctorShare = (float)(nettEarned * selectedRatio / 100);
                        }
                    }
                    op.DoctorCost = doctorShare;
                    op.CalculationMethodDoctorRatio = HealthyPlusCore.Enums.CalculationMethodDoctorRatioEnum.DoctorShare;
                }

                // Only one transaction per operation record is kept: recalculating overwrites its
                // In amount and doctor, so a changed doctor on the record moves the amount to
                // them.
                var doctorTransion = await db.DoctorMoneyTransactions.FirstOrDefaultAsync(s => s.OperationRecordId == operationRecordId);
                if (doctorTransion == null)
                {
                    // A new transaction gets the clinic's next sequential code, is credited the
                    // full share as In with Out 0, and is stamped with the creating user.
                    doctorTransion = new DoctorMoneyTransaction
                    {
                        Code = await NextCode<DoctorMoneyTransaction>(clinicId),
                        In = doctorShare,
                        CreatedId = clinicUserId,
                        CreatedDate = DateTime.UtcNow,
                        ClinicBranchId = op.ClinicBranchId,
                        ClinicId = clinicId,
                        DoctorId = op.DoctorId,
                        OperationRecordId = operationRecordId,
                        TransactionDate = DateTime.Now,
                        Out = 0,
                    };
                    await db.DoctorMoneyTransactions.AddAsync(doctorTransion);
                }
                else
                {
                    doctorTransion.In = doctorShare;
                    doctorTransion.ModifiedId = clinicUserId;
                    doctorTransion.ModifiedDate = DateTime.UtcNow;
                    doctorTransion.DoctorId = op.DoctorId;
                }

                // One save commits both the record's new DoctorCost and calculation method and the
                // added or changed transaction.
                await db.SaveChangesAsync();

                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, operationRecordId);
                return false;
            }
        }

        /// <summary>
        /// Listing every ratio without paging is blocked here; callers are meant to use Search
        /// instead.
        /// </summary>
        public override Task<List<DoctorOperationRatioViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Each filter in the model that is null matches all rows, so an empty model returns the
        /// clinic's rules newest code first.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(DoctorOperationRatioSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                var query = db.DoctorOperationRatios.Include(s => s.Doctor).Include(s => s.Operation).Include(s => s.OperationCategory).
                  Where(s => s.ClinicId == clinicId &&
                  ((s.DoctorId == model.DoctorId || model.DoctorId == null || s.DoctorId == model.DoctorId) &&
                  (s.OperationId == model.OperationId || model.OperationId == null || s.OperationId == model.OperationId) &&
                  (s.OperationCategoryId == model.OperationCategoryId || model.OperationCategoryId == null || s.OperationCategoryId == model.OperationCategoryId))).
                  AsNoTracking().OrderByDescending(s => s.Code);

                var searchResponse = new SearchResponseViewModel();
                // Total counts every matching row before paging, while Data holds only the
                // Skip/Take window of it.
                searchResponse.Total = await query.CountAsync();
                // Rows are projected to a flat object with related names, which are null when the
                // rule has no doctor, operation or category.
                searchResponse.Data = await query.Select(s =>
                new
                {
                    s.DoctorOperationRatioId,
                    s.DoctorId,
                    s.OperationId,
                    s.DoctorRatio,
                    s.CenterRatio,
                    s.Code,
                    s.OperationCategoryId,
                    s.IgnoreConsumables,
                    DoctorName = s.Doctor == null ? null : s.Doctor.Name,
                    OperationName = s.Operation == null ? null : s.Operation.Name,
                    OperationCategoryName = s.OperationCategory == null ? null : s.OperationCategory.Name
                }).
                      Skip(model.Skip).Take(model.Take).ToListAsync();


                return searchResponse;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // A null result, not an empty response, tells the caller the search failed.
                return null;
            }

        }

        /// <summary>
        /// Returns the ids of every operation record of the clinic, unpaged, or an empty list if
        /// the query throws.
        /// </summary>
        public async Task<List<int>> GetAllOperationRecordIds(int clinicId)
        {
            try
            {
                return await db.OperationRecords.Where(s => s.ClinicId == clinicId).Select(s => s.OperationRecordId).ToListAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, clinicId);
                return new List<int>();
            }

        }
    }
}
