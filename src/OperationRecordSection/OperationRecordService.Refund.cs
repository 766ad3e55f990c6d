/*
 * Runs two transactional routines on one operation record. RefundFullProcedure deletes every
 * receipt funded by a bundle, a bundle-item transfer or a money package, and undoes the bundle
 * consumption. It then returns any cash or card overpayment through return receipts, newest first,
 * and when cancelling it strips drugs, consumables, laser usage and doctor payouts, cancels
 * pending messages and marks the record returned. FixPaymentAllocation covers the unpaid part of
 * the record's final total with unused credit from the patient's money transactions, oldest first,
 * then recomputes the paid flag and the doctor ratio. Each opens a database transaction, commits
 * only as its last step, and on any exception rolls back, logs and returns null.
 */
using AutoMapper;
using ClinicModel.OperationRecordSection;
using ClinicService.MedicalStaffSection;
using ClinicService.ClinicUserSection;
using ClinicService.LoyaltySection;
using ClinicService.PatientSection.PatientBundleSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusModel.OperationSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.OperationRecordSection;

public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>,
    IOperationRecordService
{
        /// <summary>
        /// Returns the computed figures on success and null on any failure; the record must belong
        /// to clinicId or the lookup below throws.
        /// </summary>
        public async Task<RefundFullProcedureResponseModel> RefundFullProcedure(RefundFullProcedureModel model, int clinicId, string clinicUserId)
        {
            // Every SaveChangesAsync below runs inside this transaction, so an exception at any
            // later step also undoes bundle removals and return receipts already saved.
            var transaction = db.Database.BeginTransaction();
            try
            {
                // Receipts and both consuming links are loaded eagerly because the sums and
                // removals below work on these in-memory collections.
                var op = await db.OperationRecords
                    .Include(s => s.Operation)
                    .Include(s => s.PatientBundleConsuming)
                    .Include(s => s.PatientBundleItemTransferConsuming)
                    .Include(s => s.OperationRecordReceipt)
                    .FirstOrDefaultAsync(s => s.OperationRecordId == model.OperationRecordId && s.ClinicId == clinicId)
                    ?? throw new Exception("Operation Record Not Found");

                // A denied doctor throws, which lands in the catch below and yields null rather
                // than an error to the caller.
                if (!await _clinicUserService.ValidateDoctorAccessAsync(clinicUserId, clinicId, op.DoctorId))
                {
                    throw new Exception("Doctor access denied");
                }

                // Checked before any data is changed.
                await CheckClinicUserClinicLocker(model.ClinicLockerId, clinicUserId);

                // Only reported back; the same receipts are deleted below, e.g. a bundle receipt
                // of 200 plus a package receipt of 50 reports 250.
                float deductedFromBundle = op.OperationRecordReceipt
                    .Where(r => r.PatientBundleId != null || r.PatientBundleItemTransferId != null || r.PatientMoneyPackageId != null)
                    .Sum(r => r.Paid);

                // Price is count times operation cost less discount, floored at zero; e.g. count
                // 2, cost 300, discount 100 gives 500.
                float normalPrice = (op.Count * op.Operation.Cost) - op.Discount;
                if (normalPrice < 0) normalPrice = 0;
                // A receipt counts as cash or card only when tied to a money transaction and to
                // none of the bundle, transfer or package sources.
                float cashVisaPaid = op.OperationRecordReceipt
                    .Where(r => r.PatientMoneyTransactionId != null && r.PatientMoneyPackageId == null && r.PatientBundleId == null && r.PatientBundleItemTransferId == null)
                    .Sum(r => r.Paid);
                // Cancelling drops the whole price, so every cash or card payment becomes
                // refundable. Otherwise the full price is due, since what bundles or packages
                // covered is reversed below.
                float newDue = model.CancelProcedure ? 0 : normalPrice;
                if (newDue < 0) newDue = 0;
                // refundToBalance and owed are never both positive; e.g. price 500, bundle 200,
                // cash 400 gives newDue 500, refund 0, owed 100.
                float refundToBalance = cashVisaPaid > newDue ? cashVisaPaid - newDue : 0;
                float owed = newDue > cashVisaPaid ? newDue - cashVisaPaid : 0;

                // Same filter as deductedFromBundle, so the amount removed here equals that
                // reported figure.
                var removedReceipts = op.OperationRecordReceipt
                    .Where(r => r.PatientBundleId != null || r.PatientBundleItemTransferId != null || r.PatientMoneyPackageId != null)
                    .ToList();
                if (removedReceipts.Count > 0)
                    db.OperationRecordReceipts.RemoveRange(removedReceipts);

                // The bundle id is read before the removal, and the removal is saved first, so
                // stored data no longer holds this consumption when the bundle status helper runs.
                if (op.PatientBundleConsuming is not null)
                {
                    var bundleId = op.PatientBundleConsuming.PatientBundleId;
                    db.PatientBundleConsumings.Remove(op.PatientBundleConsuming);
                    await db.SaveChangesAsync();
                    await _patientBundleHelper.ChangePatientBundleStatus(bundleId, clinicId);
                }

                if (op.PatientBundleItemTransferConsuming is not null)
                {
                    db.PatientBundleItemTransferConsumings.Remove(op.PatientBundleItemTransferConsuming);
                }

                // Persists the receipt deletions and the transfer consumption removal.
                await db.SaveChangesAsync();

                if (refundToBalance > 0)
                {
                    // Re-queried from the database after the deletions; newest first so the refund
                    // is drawn from the latest payments, and zero receipts are skipped.
                    var cashVisaReceipts = await db.OperationRecordReceipts
                        .Where(r => r.ClinicId == clinicId
                                    && r.OperationRecordId == model.OperationRecordId
                                    && r.PatientMoneyTransactionId != null
                                    && r.PatientMoneyPackageId == null
                                    && r.PatientBundleId == null
                                    && r.PatientBundleItemTransferId == null
                                    && r.Paid > 0)
                        .OrderByDescending(r => r.OperationRecordReceiptId)
                        .ToListAsync();

                    // Greedy split across receipts; e.g. refund 300 with receipts of 200 (newest)
                    // and 250 returns 200 then 100 and stops.
                    float remaining = refundToBalance;
                    foreach (var receipt in cashVisaReceipts)
                    {
                        if (remaining <= 0) break;
                        float take = receipt.Paid >= remaining ? remaining : receipt.Paid;
                        var retModel = new ReturnedOperationRecordReceiptViewModel
                        {
                            OperationRecordReceiptId = receipt.OperationRecordReceiptId,
                            ClinicBranchId = model.ClinicBranchId,
                            ClinicLockerId = model.ClinicLockerId,
                            TransactionDate = model.TransactionDate,
                            Money = take,
                            Notes = "Full procedure refund"
                        };
                        // Each return goes through the returned-receipt service with the request's
                        // branch, locker and date; a null result throws and rolls back everything
                        // so far.
                        var inserted = await _returnedReceiptService.Insert(retModel, clinicId, clinicUserId);
                        if (inserted is null) throw new Exception("Failed to insert return receipt");
                        remaining -= take;
                    }
                }

                // Without cancellation the record itself is left as is; only the bundle links and
                // overpayment are reversed.
                if (model.CancelProcedure)
                {
                    // Throwing here still rolls back the deletions and return receipts above,
                    // since nothing is committed yet.
                    if (op.IsReturned) throw new Exception("Procedure is already returned.");

                    var drugList = await db.OperationRecordDrugs
                        .Where(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId)
                        .ToListAsync();
                    // Consumables tied to these drugs are gathered by drug id and removed together
                    // with the drugs.
                    if (drugList.Count > 0)
                    {
                        var drugIds = drugList.Select(d => d.OperationRecordDrugId).ToList();
                        var drugConsumables = await db.OperationRecordConsumables
                            .Where(c => c.ClinicId == clinicId
                                        && c.OperationRecordId == model.OperationRecordId
                                        && c.OperationRecordDrugId != null
                                        && drugIds.Contains(c.OperationRecordDrugId.Value))
                            .ToListAsync();
                        db.OperationRecordConsumables.RemoveRange(drugConsumables);
                        db.OperationRecordDrugs.RemoveRange(drugList);
                    }

                    // Picks up the record's remaining consumables, including those not tied to any
                    // drug.
                    var consumableList = await db.OperationRecordConsumables
                        .Where(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId)
                        .ToListAsync();
                    db.OperationRecordConsumables.RemoveRange(consumableList);

                    var deviceList = await db.DeviceLasers
                        .Where(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId)
                        .ToListAsync();
                    db.DeviceLasers.RemoveRange(deviceList);

                    // Doctor payouts are deleted and DoctorCost is zeroed below, so the cancelled
                    // procedure leaves no doctor earnings.
                    var doctorTxs = await db.DoctorMoneyTransactions
                        .Where(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId)
                        .ToListAsync();
                    db.DoctorMoneyTransactions.RemoveRange(doctorTxs);

                    // Only pending messages are cancelled; messages in other states keep their
                    // status.
                    var pending = await db.OperationRecordScheduledMessages
                        .Where(s => s.ClinicId == clinicId
                                    && s.OperationRecordId == model.OperationRecordId
                                    && s.Status == OperationRecordScheduledMessageStatusEnum.Pending)
                        .ToListAsync();
                    foreach (var msg in pending)
                    {
                        msg.Status = OperationRecordScheduledMessageStatusEnum.Cancelled;
                        msg.ModifiedId = clinicUserId;
                        msg.ModifiedDate = DateTime.UtcNow;
                    }

                    op.DoctorCost = 0;
                    op.IsReturned = true;
                    // The record is flagged unpaid because its payments have been reversed.
                    op.IsPaid = false;
                    op.ModifiedId = clinicUserId;
                    op.ModifiedDate = DateTime.UtcNow;
                    // Appends a fixed note, joined with " | " when notes already exist.
                    op.Notes = string.IsNullOrWhiteSpace(op.Notes) ? "مرتجع إجراء" : $"{op.Notes} | مرتجع إجراء";
                    await db.SaveChangesAsync();
                }

                // Commit happens only after every step above has succeeded.
                await transaction.CommitAsync();
                return new RefundFullProcedureResponseModel
                {
                    NormalProcedurePrice = normalPrice,
                    DeductedFromBundle = deductedFromBundle,
                    CashVisaPaid = cashVisaPaid,
                    NewDueAfterBundle = newDue,
                    RefundToBalance = refundToBalance,
                    OwedByPatient = owed,
                    CancelProcedure = model.CancelProcedure
                };
            }
            catch (Exception ex)
            {
                // Rollback undoes all saved changes; the caller gets null whether the cause was a
                // missing record, denied access or a failed insert.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

    /// <summary>
    /// Returns an anonymous object with the allocated amount and payment state, or null on any
    /// failure.
    /// </summary>
    public async Task<object> FixPaymentAllocation(int operationRecordId, int clinicId, string clinicUserId)
    {
        var transaction = db.Database.BeginTransaction();
        try
        {
            var op = await db.OperationRecords
                .Include(s => s.OperationRecordReceipt)
                .FirstOrDefaultAsync(s => s.OperationRecordId == operationRecordId && s.ClinicId == clinicId)
                ?? throw new Exception("Operation Record Not Found");

            if (!await _clinicUserService.ValidateDoctorAccessAsync(clinicUserId, clinicId, op.DoctorId))
            {
                throw new Exception("Doctor access denied");
            }

            // Due is final total minus every receipt on the record; e.g. final total 500 with
            // receipts of 300 leaves 200 to allocate.
            float paid = op.OperationRecordReceipt.Sum(r => r.Paid);
            float due = op.FinalTotal - paid;
            // Nothing to allocate: the flag and doctor ratio are updated only when the record was
            // still marked unpaid.
            if (due <= 0)
            {
                if (!op.IsPaid)
                {
                    op.IsPaid = true;
                    op.ModifiedId = clinicUserId;
                    op.ModifiedDate = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                    await _doctorOperationRatioSer.UpdateDoctorRatio(op.OperationRecordId, clinicId, clinicUserId);
                }

                await transaction.CommitAsync();
                return new
                {
                    FixedAmount = 0.0F,
                    IsPaid = op.IsPaid,
                    FinalTotal = op.FinalTotal,
                    TotalPaid = op.OperationRecordReceipt.Sum(r => r.Paid)
                };
            }

            // All of the patient's money transactions, oldest first, with every receipt and bundle
            // payment already drawn from them.
            var txs = await db.PatientMoneyTransactions
                .Include(t => t.OperationRecordReceipt)
                .Include(t => t.SalesBillReceipt)
                .Include(t => t.PatientBundlePayment)
                .Where(t => t.ClinicId == clinicId && t.PatientId == op.PatientId)
                .OrderBy(t => t.TransactionDate)
                .ToListAsync();

            float remainingDue = due;
            float totalFixed = 0f;
            foreach (var tx in txs)
            {
                if (remainingDue <= 0) break;
                float usedOp = tx.OperationRecordReceipt?.Sum(r => r.Paid) ?? 0f;
                float usedSales = tx.SalesBillReceipt?.Sum(r => r.Paid) ?? 0f;
                float usedBundle = tx.PatientBundlePayment?.Sum(p => p.PayCash + p.PayVisa) ?? 0f;
                // Unused credit; e.g. cash 300, card 200, refund 50, operation receipts 100, sales
                // 0, bundle payments 150 leaves 200.
                float available = tx.PayCash + tx.PayVisa - tx.Refund - usedOp - usedSales - usedBundle;
                // Transactions already fully used are skipped rather than ending the loop.
                if (available <= 0) continue;

                // Takes the smaller of credit and remaining due, so the loop never allocates more
                // than due.
                float take = available >= remainingDue ? remainingDue : available;
                var receipt = new OperationRecordReceipt
                {
                    ClinicId = clinicId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    Code = await NextCode<OperationRecordReceipt>(clinicId),
                    OperationRecordId = op.OperationRecordId,
                    PatientMoneyTransactionId = tx.PatientMoneyTransactionId,
                    Paid = take
                };
                await db.OperationRecordReceipts.AddAsync(receipt);
                // Saved immediately so the receipt has an id for the loyalty award that follows.
                await db.SaveChangesAsync();
                await _loyaltyService.AwardForOperationRecordReceiptAsync(receipt.OperationRecordReceiptId, clinicId, clinicUserId);

                totalFixed += take;
                remainingDue -= take;
            }

            // Re-summed from the database so the receipts just added are counted.
            paid = await db.OperationRecordReceipts
                .Where(r => r.ClinicId == clinicId && r.OperationRecordId == op.OperationRecordId)
                .SumAsync(r => r.Paid);
            due = op.FinalTotal - paid;
            // Set either way, so the record stays unpaid when the patient's credit did not cover
            // the full due.
            op.IsPaid = due <= 0;
            op.ModifiedId = clinicUserId;
            op.ModifiedDate = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // The doctor ratio is recalculated after saving, even when no credit was found to
            // allocate.
            await _doctorOperationRatioSer.UpdateDoctorRatio(op.OperationRecordId, clinicId, clinicUserId);

            await transaction.CommitAsync();
            return new
            {
                FixedAmount = totalFixed,
                IsPaid = op.IsPaid,
                FinalTotal = op.FinalTotal,
                TotalPaid = paid,
                Remaining = due
            };
        }
        catch (Exception ex)
        {
            // Rollback also removes any receipts and loyalty awards saved in the loop above.
            await transaction.RollbackAsync();
            await LogError(ex, new { operationRecordId });
            return null;
        }
        finally
        {
            transaction?.Dispose();
        }
    }
}
