/*
 * Saves and updates operation records for product sessions, each tied to a newly inserted device
 * shift row, and manages per-clinic validation counters and edit permission. SaveProductOperation
 * and UpdateProductOperation follow the same path. Each maps the incoming shift to a DeviceShift
 * and inserts it inside a transaction. It then runs checks on the POS device, receipt amounts,
 * bank totals and future appointments. The first check that fails returns a message string. The
 * transaction is committed only after every check passes, and then the record goes to the base add
 * or update. ApplyClinicValidation counts hits of a validation clause per clinic, and
 * GetOperationAccountToEdit decides whether an operation may be opened for editing.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClinicModel.ClosingSection;
using ClinicModel.OperationRecordSection;
using ClinicModel.ViewModels_s;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.ClosingSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.ProductSection;
using HealthyPlusModel.ProductSection.Negative;
using HealthyPlusModel.SessionSection;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using System;
using System.Linq;
using System.Threading.Tasks;
using static QuestPDF.Helpers.Colors;
using static System.Formats.Asn1.AsnWriter;
namespace ClinicService.OperationRecordSection
{
    public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>, IOperationRecordService
    {
        /// <summary>
        /// Returns either a localized validation message or the result of base.AddAsync. Both are
        /// strings, so callers cannot tell them apart by type.
        /// </summary>
        public async Task<string> SaveProductOperation(OperationRecordSessionModel model, int clinicId, string clinicUserId, string lang)
        {

            var ent = Mapper.Map<DeviceShift>(model.Shift);
            ent.ShiftDate = Helper.GetHelper.ConvertStringToDateTimeMDY(ent.ShiftDate);
            ApplyDate.ApplyActionDate(ref ent);
            ent.ClinicId = clinicId;
            // The shift row is saved here, before any of the checks below run, so that ent.Id is
            // set for operation.ShiftId; it is committed only once every check has passed.
            using var shiftTransaction = repo2.Ctx.Database.BeginTransaction();
            repo2.Insert(ent);
            await repo2.Ctx.SaveChangesAsync();
            // A BankPos shift needs a clinic bank card flagged both IsPos and IsReceiptDevices.
            // That card's PosTransactionGuide is copied onto the shift and later onto the
            // operation as PosTransactionCode.
            if (ent.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.BankPos)
            {
                ClinicBankCard posDevice = repo2.CtxModel.Set<ClinicBankCard>().Where(a => a.ClinicId == ent.ClinicId && a.IsPos == true && a.IsReceiptDevices == true).FirstOrDefault();
                if (posDevice != null)
                {
                    ent.PosTransactionGuide = posDevice.PosTransactionGuide;
                }
                else
                {
                    // Any early return disposes the uncommitted transaction, which rolls back the
                    // shift insert. Unlike the other messages, this one ignores lang.
                    return "يجب اضافة جهاز الاستقبال";
                }
            }
            else
            {
                ent.PosTransactionGuide = null;
            }
            var operation = Mapper.Map<OperationRecord>(model.Operation);
            if (ent.PosTransactionGuide != null)
            {
                operation.PosTransactionCode = ent.PosTransactionGuide;
            }
            operation.ShiftId = ent.Id;
            if (operation.Receipts != null)
            {
                foreach (var item in operation.Receipts)
                {
                    // Only an Amount of exactly zero stops the save here; the loop ends at the
                    // first such receipt.
                    if (item.Amount == 0)
                    {
                        return lang == "ar" ? "يوجد خانة مبلغ سالبة او صفر " : "There is a negative or zero amount field";
                    }
                }
            }
            // Sums BankPos and BankTransfer receipts together. For example, a 300 POS receipt plus
            // a 200 transfer gives 500, which must equal the shift's BankAmount of 500.
            var bankAmount =
            operation.Receipts?.Where(a => a.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.BankPos).Sum(a => a.Amount) +
                            operation.Receipts?.Where(a => a.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.BankTransfer).Sum(a => a.Amount);
            if (bankAmount != ent.BankAmount)
            {
                return lang == "ar" ? "مبالغ التحويلات لاتساوي مبالغ عمليات التحويل والتحويل البنكي" : "The amounts of transfers do not equal the amounts of transfer operations and bank transfer";
            }
            // Reads UseSessionInventorySystem from the clinic configuration. It is null when the
            // clinic has no configuration row.
            var isOnline = repo2.CtxModel.Set<ClinicConfiguration>().Where(a => a.ClinicId == clinicId).FirstOrDefault()?.UseSessionInventorySystem;
            // Unless both the configuration and the shift are online, a null or zero OperationCost
            // is replaced with the fixed large value. A non-zero cost is kept either way.
            if (!(isOnline == true && ent.IsOnline == true))
            {
                operation.OperationCost = ((operation.OperationCost ?? 0) == 0) ? 10000000000 : operation.OperationCost;
            }
            // OperationCoast is a separate field from OperationCost. It is rounded to three
            // decimals, with null treated as 0, so 12.34567 becomes 12.346.
            operation.OperationCoast = (float)Math.Round((double)(operation.OperationCoast ?? 0), 3);
            // Any non-cancelled operation with the same DoctorMeshowerSchedulingId and an
            // AppointmentDate later than now blocks the save. The message shows that appointment's
            // date.
            var futureAppoeiment = repo2.Ctx.Set<OperationRecord>().Where(a => a.DoctorMeshowerSchedulingId == operation.DoctorMeshowerSchedulingId && a.AppointmentDate > DateTime.Now && a.IsCanceled != true).FirstOrDefault();
            if (futureAppoeiment != null)
            {
                return lang == "ar" ? $"يوجد موعد مجدول بتاريخ {futureAppoeiment.AppointmentDate} للحيوان" : $"There is an appointment scheduled on {futureAppoeiment.AppointmentDate} for the patient";
            }
            // The shift is committed before AddAsync runs, so the add happens outside this
            // transaction.
            await shiftTransaction.CommitAsync();
            return (await base.AddAsync(operation, clinicId, clinicUserId));
        }

        public async Task<string> UpdateProductOperation(OperationRecordSessionModel model, int clinicId, string clinicUserId, string lang)
        {
            // Resolves to false when the clinic has no configuration row.
            bool enabledDeviceSale = repo2.CtxModel.Set<ClinicConfiguration>().Where(a => a.ClinicId == clinicId).FirstOrDefault()?.EnabledDeviceSale == true;

            OperationRecordReceipt receipt = null;
            // Only the first receipt is examined, and only when the model is flagged as a payment.
            if (model.IsPayment == true)
                receipt = model.Operation.Receipts.FirstOrDefault();

            // A missing DoctorId is filled from the DoctorMeshowerScheduling row the operation
            // points to.
            if (model.Operation.DoctorId == null)
                model.Operation.DoctorId = repo2.CtxModel.Set<DoctorMeshowerScheduling>().Where(a => a.Id == model.Operation.DoctorMeshowerSchedulingId).Select(a => a.DoctorId).FirstOrDefault();
            // For every clinic except 1921, the stored record is loaded and the update is refused
            // if its OpeningDate is already set.
            if (clinicId != 1921)
            {
                OperationRecord saved = await repo.Where(a => a.Id == model.Operation.Id, a => a.Receipts, a => a.Expenses, a => a.Payments).FirstOrDefaultAsync();
                if (saved.OpeningDate != null)
                {
                    return lang == "ar" ? "لم يتم الحفظ،يرجى التحقق من اتصالك بالانترنت" : "Not saved, please check your internet connection.";

                }
            }
            // The whole update is skipped, returning an empty string, only when a receipt exists
            // and both its Amount and its detail sum are zero. A null receipt makes the inner test
            // false, so processing continues.
            if (!(receipt?.Amount == 0 && receipt?.SalesBillReceiptDetails.Sum(a => a.Amount) == 0))
            {
                var ent = Mapper.Map<DeviceShift>(model.Shift);
                ent.ShiftDate = Helper.GetHelper.ConvertStringToDateTimeMDY(ent.ShiftDate);
                ApplyDate.ApplyActionDate(ref ent);
                ent.ClinicId = clinicId;
                using var shiftTransaction = repo2.Ctx.Database.BeginTransaction();
                repo2.Insert(ent);
                await repo2.Ctx.SaveChangesAsync();
                bool enableCashRecord = repo2.CtxModel.Set<ClinicConfiguration>().Where(a => a.ClinicId == clinicId).FirstOrDefault()?.EnableCashRecord == true;
                // With cash records enabled, or for clinic 1921, a cash receipt is rejected when
                // the shift's CashRecord is 0.
                if (enableCashRecord || clinicId == 1921)
                {
                    if (receipt != null && receipt.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.Cash && ent.CashRecord == 0)
                    {
                        return lang == "ar" ? "يجب وجود سجل نقدي" : "must be a cash record";
                    }
                }
                if (ent.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.BankPos)
                {
                    ClinicBankCard posDevice = repo2.CtxModel.Set<ClinicBankCard>().Where(a => a.ClinicId == ent.ClinicId && a.IsPos == true && a.IsReceiptDevices == true).FirstOrDefault();
                    if (posDevice != null)
                    {
                        ent.PosTransactionGuide = posDevice.PosTransactionGuide;
                    }
                    else
                    {
                        return "يجب اضافة جهاز الاستقبال";
                    }

                }
                else
                {
                    ent.PosTransactionGuide = null;
                }

                // These values are set on the view model before mapping so that they carry into
                // the mapped OperationRecord.
                model.Operation.ExpectedBankTransfer = ent.BankAmount;
                model.Operation.ShiftId = ent.Id;

                var operation = Mapper.Map<OperationRecord>(model.Operation);
                if (ent.PosTransactionGuide != null)
                {
                    operation.PosTransactionCode = ent.PosTransactionGuide;
                }
                operation.ModificationDate = DateTime.Now;
                // The modifier's name comes from the user's Staff FullName. It is null when either
                // the user or the staff row is missing.
                operation.ModificationUsername = (repo2.Where<User>(u => u.Id == clinicUserId, a => a.Staff).FirstOrDefault()?.Staff?.FullName);
                if (operation.Receipts != null)
                {
                    foreach (var item in operation.Receipts)
                    {
                        if (item.Amount == 0)
                        {
                            return lang == "ar" ? "يوجد خانة مبلغ سالبة او صفر " : "There is a negative or zero amount field";
                        }
                    }
                }

                // Receipt checks run only when a payment receipt was picked. Otherwise Receipts is
                // set to null, so the update carries no receipts.
                if (receipt != null)
                {
                    if (enabledDeviceSale == true)
                    {
                        // This check is stricter than the skip test above: with device sale
                        // enabled, a zero in either the amount or the detail sum is rejected.
                        if (receipt.Amount == 0 || receipt.SalesBillReceiptDetails.Sum(a => a.Amount) == 0)
                        {
                            return lang == "ar" ? "مبلغ غير صحيح" : "incorrect amount";
                        }
                    }
                    var bankAmount =
                operation.Receipts?.Where(a => a.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.BankPos).Sum(a => a.Amount) +
                                operation.Receipts?.Where(a => a.PaymentMethodId == (int)HealthyPlusConstants.PaymentMethodEnum.BankTransfer).Sum(a => a.Amount);
                    if (bankAmount != ent.BankAmount)
                    {
                        return lang == "ar" ? "مبالغ التحويلات لاتساوي مبالغ عمليات التحويل والتحويل البنكي" : "The amounts of transfers do not equal the amounts of transfer operations and bank transfer";
                    }
                }
                else operation.Receipts = null;
                // Same future-appointment check as in the save path, but the operation itself is
                // excluded so that its own appointment does not block the update.
                var futureAppoeiment = repo2.Ctx.Set<OperationRecord>().Where(a => a.DoctorMeshowerSchedulingId == operation.DoctorMeshowerSchedulingId && a.AppointmentDate > DateTime.Now && a.IsCanceled != true && a.Id != operation.Id).FirstOrDefault();
                if (futureAppoeiment != null)
                {
                    return lang == "ar" ? $"يوجد موعد مجدول بتاريخ {futureAppoeiment.AppointmentDate} للحيوان" : $"There is an appointment scheduled on {futureAppoeiment.AppointmentDate} for the patient";
                }
                await shiftTransaction.CommitAsync();
                // Commits the shift first, then runs the lang-aware UpdateAsync.
                return (await UpdateAsync(operation, clinicId, clinicUserId, lang));
            }
            else return "";
        }

        /// <summary>
        /// Raises a clinic's processing count for one validation clause and can put the clinic on
        /// hold.
        /// </summary>
        private async Task ApplyClinicValidation(int clinicId, int validationId, bool holdClinic)
        {
            var enSvc = _ServiceProvider.GetService(typeof(IClinicValidationSettingService)) as IBaseBusinessService<ClinicValidationSetting, ClinicValidationSettingViewModel>;
            // Looks for an existing setting for this clinic and clause before deciding whether to
            // create one.
            var exits = await enSvc.SelectAsync(0, 1, "StartDate", false, a => a.ClinicId == clinicId && a.ValidationClauseId == validationId
            , f => f.ClinicId == clinicId, op => op.OperatorId == 5);
            var clinicServ = _ServiceProvider.GetService(typeof(IClinicService)) as IClinicService;
            var currentLoggedinUser1 = _ServiceProvider.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor;
            var clinicUserId = currentLoggedinUser1.HttpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            // When no setting exists, one is created through the clinic service. An add-model
            // message is also sent with ProcessingValue 0, OperatorId 5 and TheValue 5.
            if (exits.Count() == 0)
            {
                await clinicServ.AddClinicValidationSetting(validationId, 5, 5, clinicId, -1);

                await sender.SendAddModelMessage<ClinicValidationSetting, ClinicValidationSettingViewModel>(new ClinicValidationSetting { ClinicId = clinicId, ValidationClauseId = validationId, OperatorId = 5, TheValue = 5, ProcessingValue = 0, CreationDate = currentDate, CreationUserId = clinicUserId ?? "" });
            }
            // The setting is read back from the context with OperatorId 5, so a setting created
            // just above can be incremented on the same call.
            var setting = repo2.CtxModel.Set<ClinicValidationSetting>().Where(a => a.ClinicId == clinicId && a.ValidationClauseId == validationId && a.OperatorId == 5).FirstOrDefault();
            if (setting != null)
            {
                var clinic = repo2.CtxModel.Set<Clinic>().Where(a => a.Id == clinicId).FirstOrDefault();
                // Holding marks the clinic IsHolding and moves it to the Free package type.
                if (holdClinic == true)
                {
                    clinic.IsHolding = true;
                    clinic.ClinicDesignType = (int)(Helper.ClinicPackageType.Free);
                }

                // Each call adds one to ProcessingValue. From 4 to 5, StartDate becomes
                // currentDate; from 2 to 3, StartDate is cleared. The clinic row is updated even
                // when holdClinic is false.
                setting.ProcessingValue = (setting.ProcessingValue ?? 0) + 1;
                setting.StartDate = setting.ProcessingValue >= 5 ? currentDate : null;
                repo2.Update(setting);
                repo2.CtxModel.Update(clinic);
                await repo2.Ctx.SaveChangesAsync();

            }
        }

        public async Task<object> GetOperationAccountToEdit(int operationId, int clinicId, string screen)
        {
            OperationRecordViewModel model = await GetOperation(operationId, clinicId);
            // For executed operations, DoctorCost is recomputed as BillCoast minus OperationCoast,
            // so 500 − 120 gives 380. Other statuses keep the stored DoctorCost.
            model.DoctorCost = (model.OperationStatusId == (int)HealthyPlusConstants.EnumOperationStatus.Executed) ? (float)(model.BillCoast - model.OperationCoast) : model.DoctorCost;

            // The model is returned unless the scheduling name contains the Arabic text and the
            // appointment is not Attended. A screen name containing "SuperVisorPage" bypasses this
            // rule.
            if ((!(model.DoctorMeshowerSchedulingName.Contains("موعد") && model.AppointmentStatus != (int)HealthyPlusConstants.AppointmentStatus.Attended)) || screen.Contains("SuperVisorPage"))
                return model;
            else return "يوجد موعد،لايمكن تعديل الفاتوره";
        }

    }
}
