/*
 * Applies an edited OperationRecordViewModel to the rows tied to an existing operation record: the
 * laser usage row of a device, drug lines with their priced consumable rows, and the consumption
 * of patient bundle items and transfers, which is checked against limits. Every method works on
 * the shared db context from BaseService and scopes most lookups by clinicId. Some paths save at
 * once so that generated ids exist for dependent rows. EditDevice's update and removal paths only
 * stage changes, which persist only when a later SaveChangesAsync runs on the same context.
 */
using AutoMapper;
using ClinicModel.OperationRecordSection;
using Chronicle.Services;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClinicService.PatientSection.PatientBundleSection.Helper;

namespace ClinicService.OperationRecordSection.Helper
{
    /// <summary>
    /// Gets the context, mapper and logging services from BaseService; the two injected helpers add
    /// consumable pricing and bundle status updates.
    /// </summary>
    public class OperationRecordEditHelper : BaseService, IOperationRecordEditHelper
    {
        /// <summary>
        /// Used here only for CalculateConsumablePrice when a consumable row is created or
        /// repriced.
        /// </summary>
        private IOperationRecordInsertHelper _insertHelper;
        /// <summary>
        /// Used once, after a bundle consumption edit has passed its limit check and been saved.
        /// </summary>
        private IPatientBundleHelper _patientBundleHelper;

        public OperationRecordEditHelper(
            HealthyPlusContext context,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IOperationRecordInsertHelper insertHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IPatientBundleHelper patientBundleHelper)
            : base(context, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _insertHelper = insertHelper;
            _patientBundleHelper = patientBundleHelper;
        }

        /// <summary>
        /// Acts only when model.DeviceId is set, the device belongs to this clinic and it is a
        /// laser. It then keeps the single laser row for the operation record in line with
        /// DeviceLaserCount: a positive count creates or updates the row, and any other count
        /// removes it.
        /// </summary>
        public async Task EditDevice(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId)
        {
            if (model.DeviceId != null)
            {
                Device device = await db.Devices.FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.DeviceId == model.DeviceId);
                if (device != null)
                {
                    if (device.DeviceTypeId == (int)DeviceTypeEnum.Laser)
                    {
                        DeviceLaser deviceLaser = await db.DeviceLasers.FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.OperationRecordId == operationRecordId);

                        // A null DeviceLaserCount compares false here under lifted operators, so
                        // null is handled like zero and leads to removal.
                        if (model.DeviceLaserCount > 0)
                        {
                            if (deviceLaser == null)
                            {
                                deviceLaser = new DeviceLaser()
                                {
                                    DeviceId = device.DeviceId,
                                    ClinicId = clinicId,
                                    CreatedId = clinicUserId,
                                    CreatedDate = DateTime.UtcNow,
                                    PlusesOut = model.DeviceLaserCount.Value,
                                    OperationRecordId = operationRecordId,
                                    Code = await NextCode<DeviceLaser>(clinicId)
                                };
                                db.DeviceLasers.Add(deviceLaser);
                                await db.SaveChangesAsync();
                            }
                            else
                            {
                                deviceLaser.DeviceId = device.DeviceId;
                                deviceLaser.ModifiedId = clinicUserId;
                                deviceLaser.ModifiedDate = DateTime.UtcNow;
                                deviceLaser.PlusesOut = model.DeviceLaserCount.Value;
                            }
                        }
                        else
                        {
                            if (deviceLaser != null)
                            {
                                db.DeviceLasers.Remove(deviceLaser);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or updates each drug line in model.OperationRecordDrug, keeps one consumable row
        /// per line priced by CalculateConsumablePrice times the line's Count, and locks each
        /// referenced drug. It then deletes the lines whose ids are listed in
        /// OperationRecordDrug_Delete.
        /// </summary>
        public async Task EditOperationRecordDrug(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId)
        {

            if (model.OperationRecordDrug != null)
            {
                foreach (OperationRecordDrugViewModel item in model.OperationRecordDrug)
                {
                    // An item whose OperationRecordDrugId matches no row of this record and clinic
                    // is treated as a new line.
                    OperationRecordDrug operationRecordDrug = await db.OperationRecordDrugs.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == operationRecordId && s.OperationRecordDrugId == item.OperationRecordDrugId);
                    if (operationRecordDrug == null)
                    {
                        operationRecordDrug = Mapper.Map<OperationRecordDrug>(item);
                        operationRecordDrug.ClinicId = clinicId;
                        operationRecordDrug.OperationRecordId = operationRecordId;
                        operationRecordDrug.Code = await NextCode<OperationRecordDrug>(clinicId);
                        operationRecordDrug.CreatedId = clinicUserId;
                        operationRecordDrug.CreatedDate = DateTime.UtcNow;


                        db.OperationRecordDrugs.Add(operationRecordDrug);
                        // Saved before the consumable is built, because EF fills in the generated
                        // OperationRecordDrugId on save and the consumable references it.
                        await db.SaveChangesAsync();

                        OperationRecordConsumable operationRecordComsumable = new OperationRecordConsumable()
                        {
                            OperationRecordDrugId = operationRecordDrug.OperationRecordDrugId,
                            ClinicId = clinicId,
                            CreatedId = clinicUserId,
                            CreatedDate = DateTime.UtcNow,
                            Price = await _insertHelper.CalculateConsumablePrice(operationRecordDrug, clinicId) * item.Count,
                            Code = await NextCode<OperationRecordConsumable>(clinicId),
                            OperationRecordId = operationRecordId,
                        };
                        db.OperationRecordConsumables.Add(operationRecordComsumable);
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        // ClinicId, OperationRecordId and Code are left unchanged on update; only
                        // these editable fields and the audit fields are overwritten.
                        operationRecordDrug.DrugId = item.DrugId;
                        operationRecordDrug.DrugUnitId = item.DrugUnitId;
                        operationRecordDrug.ClinicStockId = item.ClinicStockId;
                        operationRecordDrug.Count = item.Count;
                        operationRecordDrug.ExpirationDate = item.ExpirationDate;
                        operationRecordDrug.Notes = item.Notes;
                        operationRecordDrug.ModifiedId = clinicUserId;
                        operationRecordDrug.ModifiedDate = DateTime.UtcNow;

                        // The consumable is matched by drug line and clinic only, and one that is
                        // missing is created again, so an edit restores the pairing.
                        OperationRecordConsumable operationRecordConsumable = await db.OperationRecordConsumables.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordDrugId == operationRecordDrug.OperationRecordDrugId);
                        if (operationRecordConsumable == null)
                        {
                            operationRecordConsumable = new OperationRecordConsumable()
                            {
                                OperationRecordDrugId = operationRecordDrug.OperationRecordDrugId,
                                ClinicId = clinicId,
                                CreatedId = clinicUserId,
                                CreatedDate = DateTime.UtcNow,
                                Price = await _insertHelper.CalculateConsumablePrice(operationRecordDrug, clinicId) * item.Count,
                                Code = await NextCode<OperationRecordConsumable>(clinicId),
                                OperationRecordId = operationRecordId,
                            };
                            db.OperationRecordConsumables.Add(operationRecordConsumable);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            // Repricing runs after the fields above are copied, so a changed
                            // DrugId or Count is reflected in the new price.
                            operationRecordConsumable.Price = await _insertHelper.CalculateConsumablePrice(operationRecordDrug, clinicId) * item.Count;
                            await db.SaveChangesAsync();
                        }

                    }

                    // This lookup is not scoped by clinic; it locks the drug whether the line was
                    // just inserted or updated.
                    Drug drug = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                    if (drug != null)
                        drug.IsLock = true;

                    await db.SaveChangesAsync();
                }
            }

            // For each id, the consumable is removed before its drug line and both removals are
            // saved together; ids that match nothing are skipped.
            if (model.OperationRecordDrug_Delete != null && model.OperationRecordDrug_Delete.Count > 0)
            {
                foreach (var item in model.OperationRecordDrug_Delete)
                {
                    OperationRecordConsumable operationRecordConsumable = await db.OperationRecordConsumables.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == operationRecordId && s.OperationRecordDrugId == item);
                    if (operationRecordConsumable != null)
                        db.OperationRecordConsumables.Remove(operationRecordConsumable);

                    OperationRecordDrug operationRecordDrug = await db.OperationRecordDrugs.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == operationRecordId && s.OperationRecordDrugId == item);
                    if (operationRecordDrug != null)
                        db.OperationRecordDrugs.Remove(operationRecordDrug);

                    await db.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Sets the consumption from model.Count and then checks the bundle item's Count against
        /// this consumption plus all other consumptions of the same item in the same patient bundle
        /// plus the clinic's transfers of it. For example, with a Count of 10, other consumptions
        /// of 6 and transfers of 2, a new value of 3 gives 11 and throws, while 2 gives exactly 10
        /// and passes.
        /// </summary>
        public async Task EditPatientBundleConsuming(OperationRecordViewModel model, PatientBundleConsuming bundleComsuming, int clinicId, string clinicUserId)
        {
            bundleComsuming.Consuming = Convert.ToDouble(model.Count);
            bundleComsuming.ModifiedId = clinicUserId;
            bundleComsuming.ModifiedDate = DateTime.UtcNow;

            // A missing bundle item stops the edit before any limit math is done.
            var bundelItemCount = await db.BundleItems.FirstOrDefaultAsync(a => a.BundleItemId == bundleComsuming.BundleItemId) ?? throw new Exception($"Bundle Item with Id {bundleComsuming.BundleItemId} Not Found");

            // The row being edited is excluded so its old value is not counted alongside the new
            // one.
            var prevConsuming = await db.PatientBundleConsumings
                .Where(x => x.BundleItemId == bundleComsuming.BundleItemId 
                && x.PatientBundleId == bundleComsuming.PatientBundleId 
                && x.PatientBundleConsumingId != bundleComsuming.PatientBundleConsumingId)
                .SumAsync(a => a.Consuming);

            var transferConsuming = await db.PatientBundleItemTransfers
                .Where(x => x.BundleItemId == bundleComsuming.BundleItemId 
                && x.PatientBundleId == bundleComsuming.PatientBundleId 
                && x.ClinicId == clinicId)
                .SumAsync(a => a.TransferValue);

            if ((bundleComsuming.Consuming + prevConsuming + transferConsuming) > bundelItemCount.Count)
            {
                throw new Exception("You have reached the maximum limit");
            }

            // The receipt is updated only if one exists for the record; Paid takes the model's
            // FinalTotal.
            OperationRecordReceipt? receipt = await db.OperationRecordReceipts.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId);
            if (receipt != null)
            {
                receipt.Paid = model.FinalTotal;
                receipt.ConvertBundleMoneyToCash = model.ConvertMoneyToCash;
                receipt.ModifiedId = clinicUserId;
                receipt.ModifiedDate = DateTime.UtcNow;
            }

            await db.SaveChangesAsync();
            // This is reached only after the limit check passes and the changes are saved.
            await _patientBundleHelper.ChangePatientBundleStatus(bundleComsuming.PatientBundleId, clinicId);
        }

        /// <summary>
        /// Sets the consumption from model.Count and compares it plus the transfer's other
        /// consumptions with TransferValue. Equal marks the transfer consumed, above throws, and
        /// below clears the flag. With TransferValue 5 and others at 3, a value of 2 marks it
        /// consumed, 1 leaves it open, and 3 throws.
        /// </summary>
        public async Task EditPatientBundleItemTransferConsuming(OperationRecordViewModel model, PatientBundleItemTransferConsuming transferConsuming, int clinicId, string clinicUserId)
        {
            transferConsuming.Consuming = Convert.ToDouble(model.Count);
            transferConsuming.ModifiedId = clinicUserId;
            transferConsuming.ModifiedDate = DateTime.UtcNow;

            var transfer = await db.PatientBundleItemTransfers.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.PatientBundleItemTransferId == transferConsuming.PatientBundleItemTransferId) ?? throw new Exception($"Patient Bundle Item Transfer with Id {transferConsuming.PatientBundleItemTransferId} Not Found");

            // The edited row is excluded so that its new value replaces the old one in the total.
            var prevConsuming = await db.PatientBundleItemTransferConsumings
                .Where(x => x.PatientBundleItemTransferId == transferConsuming.PatientBundleItemTransferId 
                && x.PatientBundleItemTransferConsumingId != transferConsuming.PatientBundleItemTransferConsumingId)
                .SumAsync(a => a.Consuming);

            if ((transferConsuming.Consuming + prevConsuming) == transfer.TransferValue)
            {
                transfer.IsConsumed = true;
            }
            else if ((transferConsuming.Consuming + prevConsuming) > transfer.TransferValue)
            {
                throw new Exception("You have reached the maximum limit in Patient Bundle Item Transfer");
            }
            else
            {
                transfer.IsConsumed = false;
            }

            // Unlike the bundle item path, this leaves ConvertBundleMoneyToCash untouched.
            OperationRecordReceipt? receipt = await db.OperationRecordReceipts.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.OperationRecordId == model.OperationRecordId);
            if (receipt != null)
            {
                receipt.Paid = model.FinalTotal;
                receipt.ModifiedId = clinicUserId;
                receipt.ModifiedDate = DateTime.UtcNow;
            }

            // A single save commits the consumption, the IsConsumed flag and the receipt together.
            await db.SaveChangesAsync();
        }
    }
}
