/*
 * Inserts an operation record with everything that hangs off it. InsertCore is the entry point: it
 * pins a restricted doctor, checks doctor and branch access, prices the record through
 * CheckDiscount and saves it. It then adds drug and consumable rows, laser pulses, bundle or
 * transferred-item use, the booking link, the doctor share, the company sync and the feedback
 * message, in that order. All steps share the caller's DbContext and save as they go, so ids from
 * earlier saves feed later rows. Both consumption paths end in a paid receipt, which then awards
 * loyalty points.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using ClinicService.ClinicUserSection;
using ClinicService.LoyaltySection;
using ClinicService.MedicalStaffSection;
using ClinicService.PatientSection.Lookup;
using ClinicService.PatientSection.PatientBundleSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.BaseCommonSection.MessageSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection.Helper
{
    public class OperationRecordInsertHelper : BaseService, IOperationRecordInsertHelper
    {
        private readonly IClinicUserService _clinicUserSer;
        private readonly IPatientBundleHelper _patientBundleHelper;
        private readonly IDoctorOperationRatioService _doctorOperationRatioSer;
        private readonly ICompanyMoneyTransactionSyncHelper _companyMoneyTransactionSyncHelper;
        private readonly ILoyaltyService _loyaltyService;
        private readonly IMessageHelper _messageHelper;

        public OperationRecordInsertHelper(HealthyPlusContext context, IExternalApiLoggingService externalLogService, IMapper mapper,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IClinicUserService clinicUserSer,
            IPatientBundleHelper patientBundleHelper, IDoctorOperationRatioService doctorOperationRatioSer,
            ICompanyMoneyTransactionSyncHelper companyMoneyTransactionSyncHelper, ILoyaltyService loyaltyService, IMessageHelper messageHelper)
            : base(context, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicUserSer = clinicUserSer;
            _patientBundleHelper = patientBundleHelper;
            _doctorOperationRatioSer = doctorOperationRatioSer;
            _companyMoneyTransactionSyncHelper = companyMoneyTransactionSyncHelper;
            _loyaltyService = loyaltyService;
            _messageHelper = messageHelper;
        }

        /// <summary>
        /// Saves the record with its drugs, device pulses and bundle use, then works out the doctor's share and the
        /// company's part. Runs inside the caller's transaction.
        /// </summary>
        public async Task<OperationRecord> InsertCore(OperationRecordViewModel model, int clinicId, string clinicUserId)
        {
            // A user restricted to one doctor has that doctor forced onto the record, whatever the
            // request sent. Access is then checked against the final DoctorId.
            var restrictedDoctorId = await _clinicUserSer.GetRestrictedDoctorIdAsync(clinicUserId);
            if (restrictedDoctorId.HasValue)
            {
                model.DoctorId = restrictedDoctorId.Value;
            }
            if (!await _clinicUserSer.ValidateDoctorAccessAsync(clinicUserId, clinicId, model.DoctorId))
            {
                throw new Exception("Doctor access denied");
            }

            // The branch check runs before anything is added to the context.
            await CheckClinicUserClinicBranch(model.ClinicBranchId, clinicUserId);

            // The operation must belong to this clinic; another clinic's id fails as not found.
            var operation = await db.Operations.FirstOrDefaultAsync(s => s.OperationId == model.OperationId && s.ClinicId == clinicId)
                ?? throw new Exception("Operation Not Found");

            // Fills TotalCost, Discount and FinalTotal on the model before mapping, so the record
            // stores figures worked out here rather than the client's.
            await CheckDiscount(model, clinicId, clinicUserId);

            var operationRecord = Mapper.Map<OperationRecord>(model);
            // Resetting the id to 0 makes the context insert a new row even if the request carried
            // an id. Paid, returned and doctor cost start cleared.
            operationRecord.OperationRecordId = 0;
            operationRecord.IsPaid = false;
            operationRecord.IsReturned = false;
            operationRecord.DoctorCost = 0;
            await Set4C(operationRecord, clinicId, clinicUserId);
            // Runs before Add, so a foreign company id is already cleared when the record is
            // saved.
            await NormalizeOperationRecordCompanyAsync(operationRecord, clinicId);
            db.OperationRecords.Add(operationRecord);
            // The operation's IsLock flag is stored by the same save that inserts the record.
            operation.IsLock = true;
            // This save assigns OperationRecordId, which every later row refers to.
            await db.SaveChangesAsync();

            // A null drug list is treated as empty.
            foreach (var item in model.OperationRecordDrug ?? new())
            {
                var operationRecordDrug = Mapper.Map<OperationRecordDrug>(item);
                operationRecordDrug.OperationRecordDrugId = 0;
                operationRecordDrug.OperationRecordId = operationRecord.OperationRecordId;
                await Set4C(operationRecordDrug, clinicId, clinicUserId);
                db.OperationRecordDrugs.Add(operationRecordDrug);
                // Saved per drug so its OperationRecordDrugId exists for the consumable row that
                // points to it.
                await db.SaveChangesAsync();

                // Price is the unit cost times the line's count: a unit cost of 2.5 and a count of
                // 4 gives 10. A unit that is not found costs 0.
                var consumable = await Set4C(new OperationRecordConsumable
                {
                    OperationRecordId = operationRecord.OperationRecordId,
                    OperationRecordDrugId = operationRecordDrug.OperationRecordDrugId,
                    Price = await CalculateConsumablePrice(operationRecordDrug, clinicId) * item.Count
                }, clinicId, clinicUserId);
                db.OperationRecordConsumables.Add(consumable);

                // An unknown drug id leaves nothing to flag, and the loop goes on.
                var drug = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                if (drug != null)
                    drug.IsLock = true;
                await db.SaveChangesAsync();
            }

            await DeviceLaser(operationRecord, model, clinicId, clinicUserId);

            // Bundle use takes precedence. A transferred-item consumption is applied only when no
            // bundle consumption is given, so one record never consumes both.
            if (model.PatientBundleConsuming != null)
            {
                await PatientBundleConsuming(model, operationRecord.OperationRecordId, clinicId, clinicUserId);
            }
            else if (model.PatientBundleItemTransferConsuming != null)
            {
                await PatientBundleItemTransferConsuming(model, operationRecord.OperationRecordId, clinicId, clinicUserId);
            }

            if (model.BookingOperationId.HasValue)
            {
                // The booking operation must belong to a booking of this clinic, or the insert
                // stops here.
                var bookingOperation = await db.BookingOperations
                    .FirstOrDefaultAsync(s => s.BookingOperationId == model.BookingOperationId && s.Booking.ClinicId == clinicId)
                    ?? throw new Exception("Booking Operation Not Found");
                // Only the link to the new record is set; the next save stores it.
                bookingOperation.OperationRecordId = operationRecord.OperationRecordId;
                await db.SaveChangesAsync();
            }

            // The doctor share and the company part are computed from the saved record, after all
            // consumption steps.
            await _doctorOperationRatioSer.UpdateDoctorRatio(operationRecord.OperationRecordId, clinicId, clinicUserId);
            await _companyMoneyTransactionSyncHelper.SyncFromOperationRecordAsync(operationRecord, clinicId, clinicUserId);
            // Any earlier step that throws ends the method before this, so no message goes out for
            // a record that failed part way.
            await FeedBackMessage(operationRecord, clinicId, clinicUserId);
            return operationRecord;
        }

        /// <summary>
        /// Takes model.Count sessions of the bundle item, from a bundle of the record's patient and an item of its
        /// operation; the item's count bounds what all records and transfers
        /// take. The record is paid by a bundle receipt of its final total.
        /// </summary>
        public async Task PatientBundleConsuming(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId)
        {
            var consuming = model.PatientBundleConsuming!;
            await _patientBundleHelper.CheckPatientBundleItem(consuming.PatientBundleId, clinicId);
            // The bundle must be this clinic's and belong to the record's patient.
            var patientBundle = await db.PatientBundles.FirstOrDefaultAsync(s => s.PatientBundleId == consuming.PatientBundleId && s.ClinicId == clinicId && s.PatientId == model.PatientId)
                ?? throw new Exception($"Patient Bundle with Id {consuming.PatientBundleId} Not Found for this patient");
            // The item must be in that bundle and be for the record's operation.
            var bundleItem = await db.BundleItems.FirstOrDefaultAsync(s => s.BundleItemId == consuming.BundleItemId && s.BundleId == patientBundle.BundleId && s.OperationId == model.OperationId)
                ?? throw new Exception($"Bundle Item with Id {consuming.BundleItemId} Not Found");

            // Sessions already used by records and sessions transferred out of the same item both
            // count against the item's total.
            var prevConsuming = await db.PatientBundleConsumings
                .Where(s => s.PatientBundleId == consuming.PatientBundleId && s.BundleItemId == consuming.BundleItemId)
                .SumAsync(s => s.Consuming);
            var transferred = await db.PatientBundleItemTransfers
                .Where(s => s.PatientBundleId == consuming.PatientBundleId && s.BundleItemId == consuming.BundleItemId && s.ClinicId == clinicId)
                .SumAsync(s => s.TransferValue);
            // With an item count of 10, 6 used and 3 transferred, a request for 2 gives 11 > 10
            // and is refused, while 1 fits exactly.
            if (model.Count + prevConsuming + transferred > bundleItem.Count)
            {
                throw new Exception("You have reached the maximum limit");
            }

            // The row is only added here; the save inside AddPaidReceipt stores it together with
            // the receipt.
            db.PatientBundleConsumings.Add(await Set4C(new PatientBundleConsuming
            {
                PatientBundleId = consuming.PatientBundleId,
                BundleItemId = consuming.BundleItemId,
                OperationRecordId = operationRecordId,
                Consuming = model.Count
            }, clinicId, clinicUserId));
            // The bundle receipt is the record's payment; the cash-conversion flag is copied from
            // the request.
            await AddPaidReceipt(operationRecordId, new OperationRecordReceipt
            {
                PatientBundleId = consuming.PatientBundleId,
                ConvertBundleMoneyToCash = model.ConvertMoneyToCash
            }, clinicId, clinicUserId);
            // Called once the consumption and the receipt are saved.
            await _patientBundleHelper.ChangePatientBundleStatus(consuming.PatientBundleId, clinicId);
        }

        /// <summary>
        /// Takes model.Count sessions of a bundle item of the record's operation transferred to its patient; reaching the transferred value
        /// marks the transfer consumed, going past it is refused.
        /// </summary>
        public async Task PatientBundleItemTransferConsuming(OperationRecordViewModel model, int operationRecordId, int clinicId, string clinicUserId)
        {
            var transferId = model.PatientBundleItemTransferConsuming!.PatientBundleItemTransferId;
            // The transfer must be this clinic's, belong to the record's patient and be for an
            // item of the record's operation.
            var transfer = await db.PatientBundleItemTransfers.FirstOrDefaultAsync(s => s.PatientBundleItemTransferId == transferId && s.ClinicId == clinicId
                && s.PatientId == model.PatientId && s.BundleItem.OperationId == model.OperationId)
                ?? throw new Exception($"Patient Bundle Item Transfer with Id {transferId} Not Found");
            var prevConsuming = await db.PatientBundleItemTransferConsumings
                .Where(s => s.PatientBundleItemTransferId == transferId)
                .SumAsync(s => s.Consuming);
            // With a transferred value of 5 and 3 already used, a count of 2 reaches 5 and sets
            // IsConsumed, while 3 would give 6 and is refused.
            if (model.Count + prevConsuming > transfer.TransferValue)
            {
                throw new Exception("You have reached the maximum limit in Patient Bundle Item Transfer");
            }
            // Recomputed on each consumption, so it is true only when the total lands exactly on
            // the transferred value.
            transfer.IsConsumed = model.Count + prevConsuming == transfer.TransferValue;

            // This row and the IsConsumed change are stored by the save inside AddPaidReceipt.
            db.PatientBundleItemTransferConsumings.Add(await Set4C(new PatientBundleItemTransferConsuming
            {
                PatientBundleItemTransferId = transferId,
                OperationRecordId = operationRecordId,
                Consuming = model.Count
            }, clinicId, clinicUserId));
            await AddPaidReceipt(operationRecordId, new OperationRecordReceipt { PatientBundleItemTransferId = transferId }, clinicId, clinicUserId);
        }

        private async Task AddPaidReceipt(int operationRecordId, OperationRecordReceipt receipt, int clinicId, string clinicUserId)
        {
            // FirstAsync throws if the record can't be found for this clinic.
            var operationRecord = await db.OperationRecords.FirstAsync(s => s.OperationRecordId == operationRecordId && s.ClinicId == clinicId);
            receipt.OperationRecordId = operationRecordId;
            // The receipt pays the full FinalTotal, so a record covered by a bundle or transfer is
            // settled in full, whatever its price.
            receipt.Paid = operationRecord.FinalTotal;
            db.OperationRecordReceipts.Add(await Set4C(receipt, clinicId, clinicUserId));
            operationRecord.IsPaid = true;
            // Saving first gives the receipt its OperationRecordReceiptId, which the loyalty award
            // is called with.
            await db.SaveChangesAsync();
            await _loyaltyService.AwardForOperationRecordReceiptAsync(receipt.OperationRecordReceiptId, clinicId, clinicUserId);
        }

        /// <summary>
        /// Books the pulses of a laser device on the record; other devices and a count of zero book nothing.
        /// </summary>
        public async Task DeviceLaser(OperationRecord operationRecord, OperationRecordViewModel model, int clinicId, string clinicUserId)
        {
            // !(x > 0) is true for null, zero and negatives, so any of these books nothing.
            if (model.DeviceId == null || !(model.DeviceLaserCount > 0))
                return;
            var device = await db.Devices.FirstOrDefaultAsync(s => s.DeviceId == model.DeviceId && s.ClinicId == clinicId);
            // An unknown device, another clinic's device or a device that is not a laser is
            // skipped without an error.
            if (device == null || device.DeviceTypeId != (int)DeviceTypeEnum.Laser)
                return;
            // DeviceLaserCount.Value can't be null here, because the check above already returned
            // on null.
            db.DeviceLasers.Add(await Set4C(new DeviceLaser
            {
                DeviceId = device.DeviceId,
                PlusesOut = model.DeviceLaserCount.Value,
                OperationRecordId = operationRecord.OperationRecordId
            }, clinicId, clinicUserId));
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Sends the patient the clinic's feedback message through its treatment-message channel and sender
        /// (OperationRecordFeedbackConfig); nothing is sent without them or without a mobile. A send the server
        /// refuses does not stop the save.
        /// </summary>
        public async Task FeedBackMessage(OperationRecord operationRecord, int clinicId, string clinicUserId)
        {
            var config = await ClinicConfig<OperationRecordFeedbackConfig>(clinicId, ClinicConfigTypeEnum.OperationRecordFeedback);
            // A channel (By) and non-blank text are both needed.
            if (config.By == null || string.IsNullOrWhiteSpace(config.FeedBackMessage))
                return;
            // A missing patient gives a null mobile, which sends nothing, the same as an empty
            // one.
            var mobile = await db.Patients.Where(s => s.PatientId == operationRecord.PatientId).Select(s => s.Mobile).FirstOrDefaultAsync();
            if (string.IsNullOrEmpty(mobile))
                return;
            // The credentials come from the same feedback config that chose the channel; the
            // send's result is not checked.
            await _messageHelper.Message(config.By.Value, config.FeedBackMessage, null, mobile, clinicId, clinicUserId,
                MessagingCredentialsHelper.FromFeedback(config));
        }

        /// <summary>
        /// Cost of the drug's unit, for one.
        /// </summary>
        public async Task<float> CalculateConsumablePrice(OperationRecordDrug drug, int clinicId)
        {
            // The unit must match both the unit id and the drug id. No match, or a null Cost,
            // yields 0.
            var cost = await db.DrugUnits.Where(s => s.DrugUnitId == drug.DrugUnitId && s.DrugId == drug.DrugId).Select(s => s.Cost).FirstOrDefaultAsync();
            return (float)(cost ?? 0);
        }

        /// <summary>
        /// Works out the total, the discount (a percentage or a value) and the final total. A discount needs the
        /// DiscountPermission and can't be negative or exceed the total.
        /// </summary>
        public async Task CheckDiscount(OperationRecordViewModel model, int clinicId, string clinicUserId)
        {
            // A count of 3 at a cost of 100 gives a TotalCost of 300.
            model.TotalCost = model.Count * model.Cost;
            // With IsPercentge, 10% of 300 gives 30. Otherwise ItemDiscountValue is used, falling
            // back to the Discount the request already carried.
            model.Discount = model.IsPercentge
                ? model.TotalCost * (model.ItemDiscountPercentage ?? 0) / 100
                : model.ItemDiscountValue ?? model.Discount;
            // The range is checked before the permission, so an out-of-range discount fails even
            // for a permitted user. A zero discount needs no permission.
            if (model.Discount < 0 || model.Discount > model.TotalCost)
            {
                throw new Exception("The discount exceeds the allowed discount");
            }
            if (model.Discount > 0 && !await _clinicUserSer.CheckPermission(clinicUserId, clinicId, PartTypeEnum.OperationRecord, PermissionTypeEnum.DiscountPermission))
            {
                throw new Exception("You are not allowed to give a discount");
            }
            // 300 - 30 gives a FinalTotal of 270, which later becomes the Paid amount of a bundle
            // receipt.
            model.FinalTotal = model.TotalCost - model.Discount;
        }

        /// <summary>
        /// A company that isn't one of the clinic's is dropped.
        /// </summary>
        public async Task NormalizeOperationRecordCompanyAsync(OperationRecord operationRecord, int clinicId)
        {
            // A null CompanyId is left alone, and the database is queried only when an id is set.
            if (operationRecord.CompanyId.HasValue
                && !await db.Companies.AnyAsync(s => s.CompanyId == operationRecord.CompanyId && s.ClinicId == clinicId))
            {
                operationRecord.CompanyId = null;
            }
        }
    }
}
