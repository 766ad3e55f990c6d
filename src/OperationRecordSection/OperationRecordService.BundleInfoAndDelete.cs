/*
 * Builds a summary of the bundle or transferred bundle item that an operation record drew from,
 * toggles an operation record's doctor-case flag, and deletes an operation record together with
 * its dependent rows. Delete wraps DeleteCore in a database transaction, committing only when
 * DeleteCore reports success and rolling back on a false result or an exception. DeleteCore saves
 * twice: once after removing drugs and their linked consumables, then again after removing every
 * other dependent row and the record itself. BuildBundleInfo only reads navigation properties
 * already present on the record and issues no queries.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClinicModel.OperationRecordSection;
using ClinicService.ClinicUserSection;
using ClinicService.PatientSection.Lookup;
using ClinicService.PatientSection.PatientBundleSection.Helper;
using HealthyPlusModel;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using HealthyPlusCommonHelper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace ClinicService.OperationRecordSection
{
    public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>, IOperationRecordService
    {
        /// <summary>
        /// Returns an anonymous object of type "Bundle" when the record has a bundle consuming
        /// whose bundle is present, otherwise "Transfer" when the transfer consuming, its transfer
        /// and the transfer's parent bundle are all present, otherwise null. The bundle branch wins
        /// when both kinds of link exist.
        /// </summary>
        private static object BuildBundleInfo(OperationRecord op)
        {
            // Null-conditional access lets any missing link in the chain become null instead of
            // throwing, which the branch conditions below then test.
            var consuming = op.PatientBundleConsuming;
            var transferConsuming = op.PatientBundleItemTransferConsuming;
            var transfer = transferConsuming?.PatientBundleItemTransfer;
            var parentPatientBundle = transfer?.PatientBundle;

            if (consuming?.PatientBundle != null)
            {
                var pb = consuming.PatientBundle;

                // Sums consumption of the same bundle item across the whole bundle, not just this
                // record; for example, consumings of 1 and 2 on that item give 3. An absent
                // collection counts as empty.
                double itemConsumed =
                    (pb.PatientBundleConsuming ?? new List<PatientBundleConsuming>())
                    .Where(c => c.BundleItemId == consuming.BundleItemId)
                    .Sum(c => c.Consuming);

                // Remaining subtracts both consumption and transfers of the item from its count;
                // with Count 10, consumed 3 and transferred 2 it gives 5. When the summed
                // consumption is 0, this record's own Consuming is used in its place.
                return new
                {
                    Type = "Bundle",
                    BundleName = pb.Bundle?.Name,
                    BundleCode = pb.Code,
                    PurchaseDate = pb.PurchaseDate,
                    BundleTotalPrice = pb.TotalPrice,
                    BundleTotalPayments = GetBundleTotalPayments(pb),

                    OriginalBundlePatientName = (string)null,

                    Consuming = consuming.Consuming,
                    UsedBundleItem = consuming.BundleItem != null
                        ? new
                        {
                            OperationName = consuming.BundleItem.Operation?.Name,
                            Count = consuming.BundleItem.Count,
                            Price = consuming.BundleItem.Price,
                            Consumed = itemConsumed > 0d ? itemConsumed : consuming.Consuming,
                            Remaining = consuming.BundleItem.Count
                                - (itemConsumed > 0d ? itemConsumed : consuming.Consuming)
                                - (pb.PatientBundleItemTransfer ?? new List<PatientBundleItemTransfer>())
                                .Where(t => t.BundleItemId == consuming.BundleItemId)
                                .Sum(t => t.TransferValue)
                        }
                        : null
                };
            }
            else if (transferConsuming != null && transfer != null && parentPatientBundle != null)
            {
                // Sums every consuming recorded against this one transfer, falling back to this
                // record's value below when the sum is 0.
                double transferConsumed =
                    (transfer.PatientBundleItemTransferConsuming ?? new List<PatientBundleItemTransferConsuming>())
                    .Sum(c => c.Consuming);

                // For a transfer, Count is the transferred amount rather than the bundle item
                // count, Remaining is fixed at 0, and the patient name is the owner of the parent
                // bundle.
                return new
                {
                    Type = "Transfer",
                    BundleName = parentPatientBundle.Bundle?.Name,
                    BundleCode = parentPatientBundle.Code,
                    PurchaseDate = parentPatientBundle.PurchaseDate,
                    BundleTotalPrice = parentPatientBundle.TotalPrice,
                    BundleTotalPayments = GetBundleTotalPayments(parentPatientBundle),

                    OriginalBundlePatientName = parentPatientBundle.Patient?.FullName,

                    Consuming = transferConsuming.Consuming,
                    UsedBundleItem = transfer.BundleItem != null
                        ? new
                        {
                            OperationName = transfer.BundleItem.Operation?.Name,
                            Count = transfer.TransferValue,
                            Price = transfer.BundleItem.Price,
                            Consumed = transferConsumed > 0d ? transferConsumed : transferConsuming.Consuming,
                            Remaining = 0d
                        }
                        : null
                };
            }

            return null;
        }

        /// <summary>
        /// Returns true after saving, and null both when no record matches the id within the clinic
        /// and when an exception is logged; it never returns false.
        /// </summary>
        public async Task<bool?> ChangeIsDoctorCase(int operationRecordId, bool isDoctorCase, int clinicId, string clinicUserId)
        {
            try
            {
                // Filtering by clinic as well as id keeps a caller from changing a record that
                // belongs to another clinic.
                var operation = await db.OperationRecords.FirstOrDefaultAsync(s => s.OperationRecordId == operationRecordId && s.ClinicId == clinicId);

                if (operation == null) return null;

                // The audit fields are updated together with the flag so that one save persists
                // all three.
                operation.ModifiedId = clinicUserId;
                operation.ModifiedDate = DateTime.UtcNow;
                operation.IsDoctorCase = isDoctorCase;

                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { operationRecordId, isDoctorCase });
                return null;
            }
        }

        /// <summary>
        /// DeleteCore runs inside this transaction, so its first intermediate save is undone
        /// whenever it later returns false or throws.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                bool response = await DeleteCore(id, clinicId, clinicUserId); ;
                if (response)
                {
                    await transaction.CommitAsync();
                    return true;
                }
                else
                {
                    await transaction.RollbackAsync();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Rollback happens before logging so that a failure in logging cannot leave the
                // transaction open.
                await transaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
            finally
            {
                // Disposal runs on every path, including the commit and rollback returns.
                if (transaction != null)
                {
                    transaction.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false without removing anything when the record is not found in the clinic or
        /// the user lacks access to its doctor; otherwise it removes everything and returns true.
        /// It opens no transaction of its own, so callers other than Delete get two separate saves.
        /// </summary>
        public async Task<bool> DeleteCore(int id, int clinicId, string clinicUserId)
        {

            OperationRecord data = await GetById(id, clinicId);
            if (data == null)
            {
                return false;
            }

            // Access is checked against the doctor stored on the record, before any dependent rows
            // are loaded.
            bool validateAccess = await _clinicUserService.ValidateDoctorAccessAsync(clinicUserId, clinicId, data.DoctorId);
            if (!validateAccess)
            {
                return false;
            }
            
            // Every lookup is scoped by clinic and record id; the single-row lookups remove at
            // most one laser entry, bundle consuming, transfer consuming and receipt for the
            // record.
            DeviceLaser laser = await db.DeviceLasers.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == id);
            List<OperationRecordDrug> drugList = await db.OperationRecordDrugs.Where(s => s.ClinicId == clinicId && s.OperationRecordId == id).ToListAsync();
            PatientBundleConsuming patientBundelConsumings = await db.PatientBundleConsumings.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == id);
            PatientBundleItemTransferConsuming patientBundleItemTransferConsumings = await db.PatientBundleItemTransferConsumings.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == id);
            OperationRecordReceipt operationRecordReceipt = await db.OperationRecordReceipts.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == id);

            if (drugList.Count > 0)
            {
                foreach (var item in drugList)
                {
                    // The consumable tied to each drug is removed together with that drug.
                    OperationRecordConsumable operationRecordConsumable = await db.OperationRecordConsumables.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == id && s.OperationRecordDrugId == item.OperationRecordDrugId);
                    if (operationRecordConsumable != null)
                    {
                        db.OperationRecordConsumables.Remove(operationRecordConsumable);
                    }
                    db.OperationRecordDrugs.Remove(item);
                }
            }


            // This save persists the drug removals before the query below, which then returns only
            // the consumables that are not tied to a removed drug.
            await db.SaveChangesAsync();
            List<OperationRecordConsumable> list = await db.OperationRecordConsumables.Where(s => s.ClinicId == clinicId && s.OperationRecordId == id).ToListAsync();

            db.OperationRecordConsumables.RemoveRange(list);

            if (laser != null)
            {
                db.DeviceLasers.Remove(laser);
            }

            if (patientBundelConsumings != null)
            {
                db.PatientBundleConsumings.Remove(patientBundelConsumings);
            }

            if (operationRecordReceipt != null)
            {
                db.OperationRecordReceipts.Remove(operationRecordReceipt);
            }

            if (patientBundleItemTransferConsumings != null)
            {
                db.PatientBundleItemTransferConsumings.Remove(patientBundleItemTransferConsumings);
            }

            DoctorMoneyTransaction doctorMoneyTransaction = await db.DoctorMoneyTransactions.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == id);
            if (doctorMoneyTransaction != null)
            {
                db.DoctorMoneyTransactions.Remove(doctorMoneyTransaction);
            }

            // Company money rows for the record are removed through the helper before the record
            // itself.
            await _companyMoneyTransactionSyncHelper.RemoveForOperationRecordAsync(id, clinicId);

            // The record is removed after its dependents, and the second save persists all the
            // pending removals together.
            db.OperationRecords.Remove(data);
            await db.SaveChangesAsync();
            // The bundle status is recalculated after the save, so the helper sees the bundle
            // without the deleted consuming; a removed transfer consuming triggers no status
            // change.
            if (patientBundelConsumings != null)
            {
                await _patientBundleHelper.ChangePatientBundleStatus(patientBundelConsumings.PatientBundleId, clinicId);
            }
            return true;
        }

    }
}
