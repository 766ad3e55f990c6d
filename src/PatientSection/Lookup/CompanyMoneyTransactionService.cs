/*
 * Records money a contracting company pays to the clinic and spreads each payment over that
 * company's unpaid sales bills and then its unpaid operation records, oldest first. Insert runs in
 * one database transaction. It checks branch and locker access, sets the transaction date for
 * users without the date-edit permission, and adds a matching drawer entry through the clinic
 * money transaction service. It then saves the company row through the base service and hands the
 * amount to the two allocation methods. Each allocation step adds a patient money transaction and
 * a receipt, awards loyalty points, sets IsPaid and, for operation records, updates doctor ratios.
 * Edit and Delete keep the linked drawer entry in step, while Search and Statistics share one
 * filtered query.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.Lookup;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using ClinicService.LoyaltySection;
using ClinicService.MedicalStaffSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.Lookup;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// Company payment service built on the generic base service, which does the plain insert,
    /// edit, delete and lookup. The overrides here add drawer bookkeeping and allocation of
    /// payments to bills and operation records.
    /// </summary>
    public class CompanyMoneyTransactionService : BaseBusinessService<CompanyMoneyTransaction, CompanyMoneyTransactionViewModel>, ICompanyMoneyTransactionService
    {
        /// <summary>
        /// Collaborators: the drawer ledger, user permission checks, loyalty awards and doctor
        /// ratio updates, all used only inside the transactional methods below.
        /// </summary>
        private readonly IClinicMoneyTransactionService _clinicMoneyTransactionSer;
        private readonly IClinicUserService _clinicUserSer;
        private readonly ILoyaltyService _loyaltyService;
        private readonly IDoctorOperationRatioService _doctorOperationRatioSer;

        public CompanyMoneyTransactionService(HealthyPlusContext db, Chronicle.Services.IExternalApiLoggingService externalLogService, IMapper mapper, IClinicMoneyTransactionService clinicMoneyTransactionSer, IClinicUserService clinicUserSer, ILoyaltyService loyaltyService, IDoctorOperationRatioService doctorOperationRatioSer, Chronicle.Services.IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicMoneyTransactionSer = clinicMoneyTransactionSer;
            _clinicUserSer = clinicUserSer;
            _loyaltyService = loyaltyService;
            _doctorOperationRatioSer = doctorOperationRatioSer;
        }

        /// <summary>
        /// Accepts only payments from the company, which arrive in Out. A positive In returns null
        /// at once, and a positive Out without a locker also returns null before any transaction
        /// opens. Any failure later on is rolled back, logged and reported to the caller as null.
        /// </summary>
        public override async Task<CompanyMoneyTransactionViewModel> Insert(CompanyMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            if (model.Out > 0)
            {
                if (!model.ClinicLockerId.HasValue)
                {
                    return null;
                }
            }
            if (model.In > 0)
            {
                return null;
            }

            // One transaction covers the drawer entry, the company row and every patient
            // transaction and receipt made by allocation, so any exception undoes them all
            // together.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                // Runs inside the try, so any exception from the access checks rolls back and
                // returns null rather than reaching the caller.
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);

                if (model.Out > 0)
                {
                    if (model.ClinicLockerId.HasValue)
                    {
                        await CheckClinicUserClinicLocker(model.ClinicLockerId.Value, clinicUserId);
                    }
                }

                // Users with EditCreatedDate permission on ContractingCompany keep the date they
                // sent; everyone else gets the current branch-local time.
                bool isAdmin = await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.ContractingCompany, PermissionTypeEnum.EditCreatedDate);
                if (!isAdmin)
                {
                    string offset = await GetUtcOffsetByClinicBranch(model.ClinicBranchId);
                    // The branch offset is parsed as a TimeSpan. For example "03:00:00" turns
                    // 10:00 UTC into 13:00. An unparseable offset throws, which rolls back and
                    // returns null.
                    if (!TimeSpan.TryParse(offset, out var ts))
                    {
                        throw new Exception($"Invalid UTC offset format: {offset}.");
                    }
                    model.TransactionDate = DateTime.UtcNow.Add(ts);
                }

                // The company must belong to this clinic. Its name is written into the notes of
                // every patient transaction created during allocation.
                var company = await db.Companies.FirstOrDefaultAsync(c => c.CompanyId == model.CompanyId && c.ClinicId == clinicId) ?? throw new Exception("Company not found");

                // Always record the full payment to the cashier
                if (model.Out > 0)
                {
                    // The company's Out becomes the drawer's In, because money leaving the company
                    // enters the clinic locker.
                    if (model.ClinicLockerId.HasValue)
                    {
                        var t = await _clinicMoneyTransactionSer.Insert(
                            In: model.Out,
                            Out: 0,
                            transactionDate: model.TransactionDate,
                            clinicLockerId: model.ClinicLockerId.Value,
                            clinicBranchId: model.ClinicBranchId,
                            clinicId: clinicId,
                            clinicUserId: clinicUserId,
                            type: ClinicMoneyTransactionTypeEnum.CompanyPaymentToClinic
                        );
                        // The drawer entry id is set on the model before base.Insert, so the saved
                        // company row references the drawer entry.
                        model.ClinicMoneyTransactionId = t.ClinicMoneyTransactionId;
                    }
                }

                // Always save the full payment transaction so the statement shows the actual amount paid
                var result = await base.Insert(model, clinicId, clinicUserId);
                // A null result or a missing id is turned into an exception so the drawer entry
                // already added is rolled back too.
                if (result == null || !result.CompanyMoneyTransactionId.HasValue)
                {
                    throw new Exception("Error saving company money transaction");
                }

                if (model.Out > 0)
                {
                    // Sales bills are paid first and any leftover goes to operation records. For
                    // example, a payment of 1000 against bills still owing 300 and 400 leaves 300
                    // for operation records. Whatever remains after both stays on the company
                    // transaction without receipts.
                    float remainingToAllocate = await AllocatePaymentToSalesBillsAsync(
                        result.CompanyMoneyTransactionId.Value,
                        companyId: model.CompanyId,
                        totalPaid: model.Out,
                        transactionDate: model.TransactionDate,
                        clinicBranchId: model.ClinicBranchId,
                        clinicId: clinicId,
                        clinicUserId: clinicUserId,
                        companyName: company.Name
                    );

                    // Skips the operation record pass when the sales bills used up the whole
                    // payment.
                    if (remainingToAllocate > 0)
                    {
                        await AllocatePaymentToOperationRecordsAsync(
                            result.CompanyMoneyTransactionId.Value,
                            companyId: model.CompanyId,
                            totalPaid: remainingToAllocate,
                            transactionDate: model.TransactionDate,
                            clinicBranchId: model.ClinicBranchId,
                            clinicId: clinicId,
                            clinicUserId: clinicUserId,
                            companyName: company.Name
                        );
                    }
                }

                // Commit happens only after allocation has finished, so receipts and the company
                // row become visible together.
                await transaction.CommitAsync();
                return result;
            }
            catch (Exception ex)
            {
                // Roll back before logging, so the log call does not run inside an open failed
                // transaction.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Pays the company's open sales bills in release-date order, then by id, and returns the
        /// part of totalPaid left over. A bill counts as the company's when its patient belongs to
        /// the company, or when the patient has no company and the bill itself names the company.
        /// What a bill still owes is Total minus Discount minus the sum of its existing receipts. A
        /// totalPaid of zero or less, or no open bills, returns totalPaid unchanged.
        /// </summary>
        private async Task<float> AllocatePaymentToSalesBillsAsync(int companyMoneyTransactionId, int companyId, float totalPaid, DateTime transactionDate, int clinicBranchId, int clinicId, string clinicUserId, string companyName)
        {
            if (totalPaid <= 0) return totalPaid;

            // Fetch unpaid company sales bills ordered ascending (FIFO)
            var unpaidBills = await db.SalesBills
                .Where(b => b.ClinicId == clinicId && !b.IsPaid && (b.Patient!.CompanyId == companyId || (b.Patient.CompanyId == null && b.CompanyId == companyId)))
                .OrderBy(b => b.ReleaseDate)
                .ThenBy(b => b.SalesBillId)
                .Select(b => new { b.SalesBillId, b.PatientId, b.Code, Remaining = (b.Total - b.Discount) - b.SalesBillReceipt.Sum(r => r.Paid) })
                .ToListAsync();

            if (unpaidBills.Count == 0) return totalPaid;

            float remainingToAllocate = totalPaid;

            foreach (var bill in unpaidBills)
            {
                // Stops once the payment is used up, leaving later bills untouched.
                if (remainingToAllocate <= 0) break;

                // Bills not flagged IsPaid but already fully covered by receipts are skipped, so
                // no zero or negative receipt is created.
                if (bill.Remaining <= 0) continue;

                // Pays the smaller of what the bill owes and what is left. For example, with 250
                // owing and 100 left it pays 100, and the next iteration breaks.
                float paymentAmount = Math.Min(bill.Remaining, remainingToAllocate);

                // 1. Create PatientMoneyTransaction
                var pmt = new PatientMoneyTransaction
                {
                    PatientId = bill.PatientId,
                    PayCash = paymentAmount,
                    PayVisa = 0,
                    TransactionDate = transactionDate,
                    ClinicBranchId = clinicBranchId,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    Code = await NextCode<PatientMoneyTransaction>(clinicId),
                    CompanyMoneyTransactionId = companyMoneyTransactionId,
                    Notes = $"تحصيل من شركة التعاقد: {companyName} — فاتورة مبيعات #{bill.Code}"
                };

                // Saved at once so the patient transaction gets its generated id, which the
                // receipt below references.
                await db.PatientMoneyTransactions.AddAsync(pmt);
                await db.SaveChangesAsync();

                // 2. Create SalesBillReceipt
                var receipt = new SalesBillReceipt
                {
                    SalesBillId = bill.SalesBillId,
                    PatientMoneyTransactionId = pmt.PatientMoneyTransactionId,
                    CompanyMoneyTransactionId = companyMoneyTransactionId,
                    Paid = paymentAmount,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    Code = await NextCode<SalesBillReceipt>(clinicId)
                };

                // Saving here gives the receipt its id, which the loyalty award is keyed by.
                await db.SalesBillReceipts.AddAsync(receipt);
                await db.SaveChangesAsync();

                // Award loyalty points based on the new receipt
                await _loyaltyService.AwardForSalesBillReceiptAsync(receipt.SalesBillReceiptId, clinicId, clinicUserId);

                // 3. Update IsPaid flag
                var salesBill = await db.SalesBills.FirstAsync(b => b.SalesBillId == bill.SalesBillId);
                // Recomputes the bill's net total and the sum of all its receipts, including the
                // one just saved. For example, Total 500 with Discount 50 and receipts of 300 and
                // 150 reaches 450 and marks the bill paid. IsPaid is only ever set to true here,
                // never cleared.
                var updatedTotal = salesBill.Total - salesBill.Discount;
                var updatedPaid = await db.SalesBillReceipts.Where(r => r.SalesBillId == bill.SalesBillId).SumAsync(r => r.Paid);

                if (updatedPaid >= updatedTotal) salesBill.IsPaid = true;

                // Decreased only after the receipt is saved, so the returned leftover matches what
                // was actually recorded.
                remainingToAllocate -= paymentAmount;
                await db.SaveChangesAsync();
            }

            return remainingToAllocate;
        }

        /// <summary>
        /// Same FIFO allocation as for sales bills, but over operation records ordered by
        /// OperationDate then id. What a record still owes is FinalTotal minus its receipts. It
        /// returns the amount still unallocated, although Insert does not use that value.
        /// </summary>
        private async Task<float> AllocatePaymentToOperationRecordsAsync(int companyMoneyTransactionId, int companyId, float totalPaid, DateTime transactionDate, int clinicBranchId, int clinicId, string clinicUserId, string companyName)
        {
            if (totalPaid <= 0) return totalPaid;

            // Fetch unpaid company operation records ordered ascending (FIFO)
            var unpaidRecords = await db.OperationRecords
                .Where(o => o.ClinicId == clinicId && !o.IsPaid && (o.Patient!.CompanyId == companyId || (o.Patient.CompanyId == null && o.CompanyId == companyId)))
                .OrderBy(o => o.OperationDate)
                .ThenBy(o => o.OperationRecordId)
                .Select(o => new { o.OperationRecordId, o.PatientId, o.Code, Remaining = o.FinalTotal - o.OperationRecordReceipt.Sum(r => r.Paid) })
                .ToListAsync();

            if (unpaidRecords.Count == 0) return totalPaid;

            float remainingToAllocate = totalPaid;

            foreach (var record in unpaidRecords)
            {
                if (remainingToAllocate <= 0) break;

                // Records already covered by receipts are skipped even if IsPaid is still false.
                if (record.Remaining <= 0) continue;

                // Pays the lesser of the record's remaining amount and the unallocated payment.
                float paymentAmount = Math.Min(record.Remaining, remainingToAllocate);

                // 1. Create PatientMoneyTransaction
                var pmt = new PatientMoneyTransaction
                {
                    PatientId = record.PatientId,
                    PayCash = paymentAmount,
                    PayVisa = 0,
                    TransactionDate = transactionDate,
                    ClinicBranchId = clinicBranchId,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    Code = await NextCode<PatientMoneyTransaction>(clinicId),
                    CompanyMoneyTransactionId = companyMoneyTransactionId,
                    Notes = $"تحصيل من شركة التعاقد: {companyName} — إجراء #{record.Code}"
                };

                // Saved first so the receipt can point at the new patient transaction id.
                await db.PatientMoneyTransactions.AddAsync(pmt);
                await db.SaveChangesAsync();

                // 2. Create OperationRecordReceipt
                var receipt = new OperationRecordReceipt
                {
                    OperationRecordId = record.OperationRecordId,
                    PatientMoneyTransactionId = pmt.PatientMoneyTransactionId,
                    CompanyMoneyTransactionId = companyMoneyTransactionId,
                    Paid = paymentAmount,
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    Code = await NextCode<OperationRecordReceipt>(clinicId)
                };

                // The receipt must be saved before the loyalty award, which is looked up by the
                // receipt id.
                await db.OperationRecordReceipts.AddAsync(receipt);
                await db.SaveChangesAsync();

                // Award loyalty points based on the new receipt
                await _loyaltyService.AwardForOperationRecordReceiptAsync(receipt.OperationRecordReceiptId, clinicId, clinicUserId);

                // 3. Update IsPaid flag
                var record_ = await db.OperationRecords.FirstAsync(o => o.OperationRecordId == record.OperationRecordId);
                // Sums every receipt of the record, including the new one, to decide whether
                // FinalTotal is covered.
                var updatedPaid = await db.OperationRecordReceipts
                    .Where(r => r.OperationRecordId == record.OperationRecordId)
                    .SumAsync(r => r.Paid);

                // IsPaid is saved before the doctor ratio update, so that update runs against the
                // stored receipt and flag.
                if (updatedPaid >= record_.FinalTotal) record_.IsPaid = true;
                await db.SaveChangesAsync();

                // Update doctor operation ratios after payment is fully recorded
                await _doctorOperationRatioSer.UpdateDoctorRatio(record.OperationRecordId, clinicId, clinicUserId);

                // Decreased after all the writes for this record have succeeded.
                remainingToAllocate -= paymentAmount;
                await db.SaveChangesAsync();
            }

            return remainingToAllocate;
        }

        /// <summary>
        /// Changes a manually entered company payment and its drawer entry. Receipts and patient
        /// transactions created when it was inserted are left as they are; only the company row and
        /// the drawer link change. It returns null when the id is missing, when the row is not in
        /// this clinic, or on any failure inside the transaction.
        /// </summary>
        public override async Task<CompanyMoneyTransactionViewModel> Edit(CompanyMoneyTransactionViewModel model, int clinicId, string clinicUserId)
        {
            if (!model.CompanyMoneyTransactionId.HasValue) return null;

            var data = await db.CompanyMoneyTransactions.FirstOrDefaultAsync(t => t.CompanyMoneyTransactionId == model.CompanyMoneyTransactionId && t.ClinicId == clinicId);
            if (data == null) return null;
            // This exception is thrown before the try block, so it reaches the caller instead of
            // being logged and turned into null.
            if (data.SalesBillId.HasValue || data.ReturnedSalesBillId.HasValue || data.OperationRecordId.HasValue)
            {
                throw new Exception("Cannot edit system-generated company transactions.");
            }

            // Covers the drawer update, insert or removal together with the company row update.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);

                if (model.Out > 0)
                {
                    if (model.ClinicLockerId.HasValue)
                    {
                        await CheckClinicUserClinicLocker(model.ClinicLockerId.Value, clinicUserId);
                    }
                }

                // Without the date-edit permission the stored date is kept, whatever date the
                // model carries.
                bool isAdmin = await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.ContractingCompany, PermissionTypeEnum.EditCreatedDate);
                if (!isAdmin)
                {
                    model.TransactionDate = data.TransactionDate;
                }
                // The stored drawer link is copied onto the model so base.Edit keeps it unless a
                // branch below replaces or clears it.
                model.ClinicMoneyTransactionId = data.ClinicMoneyTransactionId;

                if (model.Out > 0 && model.ClinicLockerId.HasValue)
                {
                    // The drawer entry must match the clinic, the stored linked id and the
                    // company-payment type. Otherwise a new entry is inserted.
                    var cmt = await db.ClinicMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ClinicMoneyTransactionId == data.ClinicMoneyTransactionId && a.TransactionTypeId == ClinicMoneyTransactionTypeEnum.CompanyPaymentToClinic);
                    if (cmt != null)
                    {
                        // Mirrors Insert: the company's Out becomes the drawer's In, and the
                        // locker, branch and date follow the edited values.
                        cmt.In = model.Out;
                        cmt.Out = 0;
                        cmt.TransactionDate = model.TransactionDate;
                        cmt.ClinicLockerId = model.ClinicLockerId.Value;
                        cmt.ClinicBranchId = model.ClinicBranchId;
                        cmt.ModifiedId = clinicUserId;
                        cmt.ModifiedDate = DateTime.UtcNow;
                        cmt.ModifiedByType = HealthyPlusCore.Enums.UserTypeEnum.ClinicUser;
                        db.ClinicMoneyTransactions.Update(cmt);
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        // Used when no matching drawer entry exists; the new entry's id replaces
                        // the link on the model.
                        var t = await _clinicMoneyTransactionSer.Insert(
                            In: model.Out,
                            Out: 0,
                            transactionDate: model.TransactionDate,
                            clinicLockerId: model.ClinicLockerId.Value,
                            clinicBranchId: model.ClinicBranchId,
                            clinicId: clinicId,
                            clinicUserId: clinicUserId,
                            type: ClinicMoneyTransactionTypeEnum.CompanyPaymentToClinic
                        );
                        model.ClinicMoneyTransactionId = t.ClinicMoneyTransactionId;
                    }
                }
                else
                {
                    // When Out is zero or no locker is given, the stored drawer entry is removed
                    // and the link cleared, so the company row no longer points at it.
                    if (model.ClinicMoneyTransactionId.HasValue)
                    {
                        await _clinicMoneyTransactionSer.Remove(clinicId, model.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.CompanyPaymentToClinic);
                        model.ClinicMoneyTransactionId = null;
                    }
                }

                // Always save the full payment so the statement stays consistent
                var result = await base.Edit(model, clinicId, clinicUserId);

                // A null from base.Edit becomes an exception, so the drawer changes above are
                // rolled back.
                CompanyMoneyTransactionViewModel result_ = result ?? throw new Exception("Error in company money transaction edit");
                await transaction.CommitAsync();
                // The result is mapped again to a fresh view model before it is returned.
                return Mapper.Map<CompanyMoneyTransactionViewModel>(result_);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Deletes a manual company payment and its drawer entry. It returns false when the row is
        /// not found or when any check or step fails, with the failure logged and the transaction
        /// rolled back.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            using var dbTransaction = db.Database.BeginTransaction();
            try
            {
                var data = await GetById(id, clinicId);
                if (data == null)
                {
                    return false;
                }

                // Thrown inside the try, so unlike in Edit it ends as a rollback, a log entry and
                // false.
                if (data.SalesBillId.HasValue || data.ReturnedSalesBillId.HasValue || data.OperationRecordId.HasValue)
                {
                    throw new Exception("Cannot delete system-generated company transactions.");
                }

                // Check if there are any SalesBillReceipt or OperationRecordReceipt linked to this company transaction
                bool hasReceipts = await db.SalesBillReceipts.AnyAsync(r => r.ClinicId == clinicId && r.CompanyMoneyTransactionId == id)
                    || await db.OperationRecordReceipts.AnyAsync(r => r.ClinicId == clinicId && r.CompanyMoneyTransactionId == id);
                // A payment that has already been allocated to any sales bill or operation record
                // receipt cannot be deleted.
                if (hasReceipts)
                {
                    throw new Exception("Cannot delete company payment: linked to patient receipts.");
                }

                var deleted = await base.Delete(id, clinicId, clinicUserId);
                if (deleted)
                {
                    // The drawer entry is removed only after the company row was actually deleted,
                    // using the link read before deletion.
                    if (data.ClinicMoneyTransactionId.HasValue)
                    {
                        await _clinicMoneyTransactionSer.Remove(clinicId, data.ClinicMoneyTransactionId.Value, ClinicMoneyTransactionTypeEnum.CompanyPaymentToClinic);
                    }
                }

                // Flushes any changes still pending in the context before commit.
                await db.SaveChangesAsync();
                await dbTransaction.CommitAsync();
                return deleted;
            }
            catch (Exception ex)
            {
                await dbTransaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
        }

        /// <summary>
        /// Returns one page of the clinic's company transactions, newest first, together with the
        /// total count before paging. With no branch list given it searches the user's own
        /// branches; a given list is checked against the user first.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(CompanyMoneyTransactionsSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                }

                var query = GenerateQuery(model, clinicId);

                // Count and page use the same filtered, ordered query, so Total matches the data
                // being paged.
                var orderedQuery = query.OrderByDescending(s => s.TransactionDate);

                // The projection pulls branch, locker, bill, operation record and patient names
                // and codes, using null when the related row is absent.
                var result = new SearchResponseViewModel
                {
                    Total = await orderedQuery.CountAsync(),
                    Data = await orderedQuery
                                      .Select(s => new
                                      {
                                          s.CompanyMoneyTransactionId,
                                          s.CompanyId,
                                          s.In,
                                          s.Out,
                                          s.Notes,
                                          s.TransactionDate,
                                          s.Code,
                                          s.ClinicBranchId,
                                          ClinicBranch = s.ClinicBranch != null ? s.ClinicBranch.Name : null,
                                          s.ClinicMoneyTransactionId,
                                          s.ClinicLockerId,
                                          ClinicLocker = s.ClinicLocker != null ? s.ClinicLocker.Name : null,
                                          s.SalesBillId,
                                          SalesBillCode = s.SalesBill != null ? s.SalesBill.Code : (int?)null,
                                          s.OperationRecordId,
                                          OperationRecordCode = s.OperationRecord != null ? s.OperationRecord.Code : (int?)null,
                                          s.PatientId,
                                          PatientCode = s.Patient != null ? s.Patient.Code : (int?)null,
                                          PatientName = s.Patient != null ? s.Patient.FullName : null,
                                          s.ReturnedSalesBillId
                                      })
                                      .Skip(model.Skip)
                                      .Take(model.Take)
                                      .ToListAsync()
                };
                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Returns two pairs of sums. SearchIn and SearchOut cover the filtered query, while
        /// TotalIn and TotalOut cover every transaction of the company in the clinic, ignoring
        /// branch, notes and date filters.
        /// </summary>
        public async Task<object> Statistics(CompanyMoneyTransactionsSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The branch list is filled or checked the same way as in Search, so both see the
                // same rows.
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                }

                var query = GenerateQuery(model, clinicId);

                float searchIn = await query.SumAsync(y => y.In);
                float searchOut = await query.SumAsync(y => y.Out);

                float totalIn = await db.CompanyMoneyTransactions.Where(s => s.ClinicId == clinicId && s.CompanyId == model.CompanyId).SumAsync(s => s.In);
                float totalOut = await db.CompanyMoneyTransactions.Where(s => s.ClinicId == clinicId && s.CompanyId == model.CompanyId).SumAsync(s => s.Out);

                var result = new
                {
                    SearchIn = searchIn,
                    SearchOut = searchOut,
                    TotalIn = totalIn,
                    TotalOut = totalOut
                };

                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Builds the shared read-only query. A null company, null branch list, empty notes or null
        /// date leaves that filter off. When a branch list is given, rows without a branch are
        /// excluded. Notes are matched as a substring.
        /// </summary>
        private IQueryable<CompanyMoneyTransaction> GenerateQuery(CompanyMoneyTransactionsSearchModel model, int clinicId)
        {
            // DateFrom and DateTo are rewritten on the model itself from the clinic's day-start
            // hour, so the caller's model keeps the adjusted range after this call.
            int dayStart = GetClinicDayStartHourSync(clinicId);
            (model.DateFrom, model.DateTo) = BaseCommonHelper.ToBusinessDayRange(model.DateFrom, model.DateTo, dayStart);

            var query = db.CompanyMoneyTransactions
                .Include(s => s.ClinicBranch)
                .Include(s => s.ClinicLocker)
                .Include(s => s.SalesBill)
                .Include(s => s.Patient)
                .Where(s =>
                           s.ClinicId == clinicId
                    && (model.CompanyId == null || s.CompanyId == model.CompanyId)
                    && (model.ClinicBranchList == null || (s.ClinicBranchId != null && model.ClinicBranchList.Contains(s.ClinicBranchId.Value)))
                    && (string.IsNullOrEmpty(model.Notes) || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes)))
                    && (model.DateFrom == null || s.TransactionDate >= model.DateFrom)
                    && (model.DateTo == null || s.TransactionDate <= model.DateTo)
                ).AsNoTracking();

            // The query is AsNoTracking because callers only read, count or sum it.
            return query;
        }
    }
}
