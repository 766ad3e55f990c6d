/*
 * Manages the records of bundles bought by patients: creating, editing and deleting them, marking
 * overdue ones expired, searching and exporting them to Excel, and settling a bundle's unpaid
 * balance from the patient's unallocated deposits. Every write path opens a database transaction
 * on the shared context, rolls back and logs on any exception, and reports failure by returning
 * null or false instead of throwing. Creating or editing a patient bundle locks the bundle
 * template it refers to. Deleting a patient bundle removes its consumptions, payments, package
 * links and receipts first, then recomputes whether each money package it drew from is used up.
 * Search and export both narrow the branch list to the user's branches before querying the shared
 * helper.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using ClinicService.OperationRecordSection;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCommonHelper.PatientSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ClinicService.PatientSection.PatientBundleSection
{
    public class PatientBundleService : BaseBusinessService<PatientBundle, PatientBundleViewModel>, IPatientBundleService
    {
        #region Service Assignment And Defeintion
        /// <summary>
        /// Injected collaborators: permission checks, operation-record deletion, the shared search
        /// and export queries, report file paths and removal of clinic money transactions.
        /// </summary>
        private IOperationRecordService _operationRecordService;
        private IClinicUserService _clinicUserService;
        private IPatientBundleCommonHelper _patientBundleCommonHelper;
        private IFileHelper _fileHelper;
        private IClinicMoneyTransactionService _clinicMoneyTransactionService;
        /// <summary>
        /// Passes the context, logging, mapper and HTTP accessor to the base service and keeps the
        /// remaining dependencies for this class's own methods.
        /// </summary>
        public PatientBundleService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IOperationRecordService operationRecordService,
            IClinicUserService clinicUserService,
            IPatientBundleCommonHelper patientBundleCommonHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IFileHelper fileHelper,
            IClinicMoneyTransactionService clinicMoneyTransactionService
            ) : base(
                db,
                externalLogService,
                mapper,
                errorLogger,
                httpContextAccessor
                )
        {
            this._operationRecordService = operationRecordService;
            this._clinicUserService = clinicUserService;
            this._patientBundleCommonHelper = patientBundleCommonHelper;
            this._fileHelper = fileHelper;
            this._clinicMoneyTransactionService = clinicMoneyTransactionService;
        }
        #endregion
        /// <summary>
        /// Always throws, so this service has no unfiltered listing; callers list patient bundles
        /// through Search instead.
        /// </summary>
        public override Task<List<PatientBundleViewModel>> GetAll(int clinicId,string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }
        /// <summary>
        /// Creates a patient bundle for a clinic from a view model and returns the mapped saved
        /// entity. Returns null on any failure, including a missing or invalid bundle template.
        /// </summary>
        public override async Task<PatientBundleViewModel> Insert(PatientBundleViewModel model, int clinicId, string clinicUserId)
        {
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = this.db.Database.BeginTransaction();
            try
            {
                // Only users with Edit permission on PatientBundle may choose the purchase date.
                // For everyone else it is overwritten with the current UTC time.
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId,
                   HealthyPlusCore.Enums.Table.PartTypeEnum.PatientBundle,
                   HealthyPlusCore.Enums.Table.PermissionTypeEnum.Edit))
                {
                    model.PurchaseDate = DateTime.UtcNow;
                }
                // The template lookup is scoped to the clinic, so a BundleId belonging to another
                // clinic is treated as not found.
                Bundle? bundle = await this.db.Bundles.FirstOrDefaultAsync(x => x.BundleId == model.BundleId && x.ClinicId == clinicId);
                if (bundle == null)
                {
                    throw new Exception("Bundle Not Found");
                }
                // Throws if the template is inactive, sold out, not started yet or past its end
                // date. The throw is caught below, so the caller receives null.
                await this.CheckInsertValidation(bundle,clinicId);
                PatientBundle patientBundle =
                    base.Mapper.Map<PatientBundle>(model);
                patientBundle.ClinicId = clinicId;
                patientBundle.CreatedDate = DateTime.UtcNow;
                patientBundle.CreatedId = clinicUserId;
                // The code comes from the base service's per-clinic sequence. The status always
                // starts as NotStarted, whatever the view model carries.
                patientBundle.Code = await base.NextCode(clinicId);
                patientBundle.PatientBundleStatus = HealthyPlusCore.Enums.Table.PatientBundleStatusEnum.NotStarted;
                await this.db.PatientBundles.AddAsync(patientBundle);
                // The patient bundle is saved before the template is locked. Both saves share the
                // transaction, so a failure in either one rolls back both.
                await db.SaveChangesAsync();
                if (bundle != null)
                {
                    // A template that has been sold at least once is locked.
                    bundle.IsLock = true;
                    await db.SaveChangesAsync();
                }
                await transaction.CommitAsync();
                return base.Mapper.Map<PatientBundleViewModel>(patientBundle);
            }
            catch (Exception ex)
            {
                // The rollback discards every save made inside the try, and the model is logged
                // with the error.
                await transaction.RollbackAsync();
                await base.LogError(ex
                   , model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Updates a patient bundle and returns the mapped entity, or null when the id is missing,
        /// edit rights are refused or anything fails.
        /// </summary>
        public override async Task<PatientBundleViewModel> Edit(PatientBundleViewModel model, int clinicId,string clinicUserId)
        {
            // Checked before a transaction is opened, so this early return needs no rollback.
            if (model.PatientBundleId == null)
            {
                return null;
            }
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = this.db.Database.BeginTransaction();
            try
            {
                Bundle? bundle = await this.db.Bundles.FirstOrDefaultAsync(x => x.BundleId == model.BundleId && x.ClinicId == clinicId);
                // Throws if the template named by the incoming BundleId does not exist in this
                // clinic, even when that id is unchanged.
                Bundle? bundel = bundle ?? throw new Exception("Bundle Not Found");
                PatientBundle? patientBundle =
                    await this.db.PatientBundles
                   .FirstOrDefaultAsync(x => x.PatientBundleId == model.PatientBundleId && x.ClinicId == clinicId);
                if (patientBundle == null)
                {
                    throw new Exception("Patient Bundle Not Found");
                }
                // Per-entity edit rule from the registry. A refusal returns null, and the
                // transaction is disposed in the finally block without being committed.
                if (!await Security.EditPermissionRegistry.CanEditEntityAsync(_clinicUserService, clinicUserId, clinicId, patientBundle))
                {
                    return null;
                }
                // Without Edit permission the stored purchase date is kept, so such users cannot
                // change it through the model.
                if (!await _clinicUserService.CheckPermission(clinicUserId, clinicId,
                   HealthyPlusCore.Enums.Table.PartTypeEnum.PatientBundle,
                   HealthyPlusCore.Enums.Table.PermissionTypeEnum.Edit))
                {
                    model.PurchaseDate = patientBundle.PurchaseDate;
                }
                // Availability and the sold-count limit are re-checked only when the patient
                // bundle switches to a different template. Re-saving the same template skips them,
                // so an existing sale is never rejected by its own count.
                if (model.BundleId != patientBundle.BundleId)
                {
                    await this.CheckInsertValidation(bundel, clinicId);
                }
                // An unlocked patient bundle is fully updated through the base edit. A locked one
                // accepts only purchase date and notes, plus the modifier audit fields.
                if (!patientBundle.IsLock)
                {
                    await base.Edit(model, clinicId, clinicUserId);
                }
                else
                {
                    patientBundle.PurchaseDate = model.PurchaseDate;
                    patientBundle.Notes = model.Notes;
                    patientBundle.ModifiedId = clinicUserId;
                    patientBundle.ModifiedDate = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
                // Locks the template named by the model, which is the new template when BundleId
                // was changed.
                bundel.IsLock = true;
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return base.Mapper.Map<PatientBundleViewModel>(patientBundle);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await base.LogError(ex
                   , model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Deletes a patient bundle and everything attached to it in one transaction. Returns false
        /// when it is not found, when an operation-record deletion fails, or on any exception.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId,string clinicUserId)
        {
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = this.db.Database.BeginTransaction();
            try
            {
                PatientBundle? patientBundle = await db.PatientBundles
                   .FirstOrDefaultAsync(x => x.PatientBundleId == id && x.ClinicId == clinicId);
                if (patientBundle == null)
                {
                    return false;
                }
                // A patient bundle that has any returned-bundle row in this clinic cannot be
                // deleted. The exception is caught below, so the caller gets false.
                if (await db.ReturnedPatientBundles.AnyAsync(r => r.ClinicId == clinicId && r.PatientBundleId == id))
                {
                    throw new Exception("Cannot delete bundle after refund/settlement");
                }
                // 1. Delete all operation records linked to this bundle
                var operationRecordIds = await db.PatientBundleConsumings
                        .Where(x => x.PatientBundleId == id && x.ClinicId == clinicId)
                        .Select( x => x.OperationRecordId)
                        .ToListAsync();
                // Each consuming row points to an operation record, deleted through the
                // operation-record service. The first failure rolls everything back and returns
                // false; the finally block still disposes the transaction.
                foreach (int recordId in operationRecordIds)
                {
                    if (!await _operationRecordService.DeleteCore(recordId, clinicId, clinicUserId))
                    {
                        await transaction.RollbackAsync();
                        return false;
                    }
                }
                List<PatientBundlePayment> bundlePayments = await db.PatientBundlePayments
                    .Where(x => x.PatientBundleId == id && x.ClinicId == clinicId).ToListAsync();
                // Each payment may be tied to a card and a cash clinic money transaction. Both are
                // removed as Bundle-type transactions before the payment row itself is marked for
                // removal.
                foreach( PatientBundlePayment payment in bundlePayments)
                {
                    if (payment.VisaClinicMoneyTransactionId != null)
                    {
                        await _clinicMoneyTransactionService.Remove(clinicId, (int)payment.VisaClinicMoneyTransactionId,
                            HealthyPlusCore.Enums.Table.ClinicMoneyTransactionTypeEnum.Bundle);
                    }
                    if(payment.CashClinicMoneyTransactionId != null)
                    {
                        await _clinicMoneyTransactionService.Remove(clinicId, (int)payment.CashClinicMoneyTransactionId,
                            HealthyPlusCore.Enums.Table.ClinicMoneyTransactionTypeEnum.Bundle);
                    }
                    db.PatientBundlePayments.Remove(payment);
                }
                var bundlePackages = await db.PatientBundlePatientPackages
                        .Where(x => x.PatientBundleId == id && x.ClinicId == clinicId)
                        .ToListAsync();
                // Package ids are captured before the link rows are removed, because these links
                // are the only record of which money packages the bundle drew from.
                var affectedPackageIds = bundlePackages.Select(p => p.PatientMoneyPackageId).Distinct().ToList();
                if (bundlePackages.Count > 0)
                {
                    db.PatientBundlePatientPackages.RemoveRange(bundlePackages);
                }
                var bundleReceipts = await db.OperationRecordReceipts
                        .Where(x => x.PatientBundleId == id && x.ClinicId == clinicId)
                        .ToListAsync();
                if (bundleReceipts.Count > 0)
                {
                    db.OperationRecordReceipts.RemoveRange(bundleReceipts);
                }
                // 3. Remove your Patient Bundle
                db.PatientBundles.Remove(patientBundle);

                // A single save applies all the removals above. It must run before the package
                // recalculation, so the deleted link rows no longer count as spending.
                await db.SaveChangesAsync();
                foreach (int pkgId in affectedPackageIds)
                {
                    // Recomputes the consumed flag of each money package that funded the bundle,
                    // since removing its links frees that money again.
                    await ResetPackageConsumedStatus(pkgId, clinicId);
                }
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await base.LogError(ex
                   , id);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Sets a money package's IsConsumed flag from what is left after bundle links, operation
        /// receipts and returns are subtracted. An unknown id in this clinic is ignored.
        /// </summary>
        private async Task ResetPackageConsumedStatus(int patientMoneyPackageId, int clinicId)
        {
            PatientMoneyPackage? pack = await db.PatientMoneyPackages
               .Include(s => s.ReturnedPatientMoneyPackage)
               .FirstOrDefaultAsync(s => s.PatientMoneyPackageId == patientMoneyPackageId && s.ClinicId == clinicId);
            if (pack == null)
            {
                return;
            }
            // Recalculate consumption based on remaining operations
            float paidOnBundles = await db.PatientBundlePatientPackages
               .Where(s => s.PatientMoneyPackageId == patientMoneyPackageId)
               .SumAsync(s => s.Paid);
            float operationsPaid = await db.OperationRecordReceipts
               .Where(s => s.PatientMoneyPackageId == patientMoneyPackageId)
               .SumAsync(s => s.Paid);

            float returnAmount = pack.ReturnedPatientMoneyPackage.Sum(s => s.Money);
            // For example, PayVisa 100, PayCash 50, PayRedemption 0, operations 80, bundles 40 and
            // returns 30 give 150 - 80 - 40 - 30 = 0, so the package is marked consumed. With
            // returns of 20 it would be 10 and stay unconsumed.
            float availableMoney = pack.PayVisa + pack.PayCash + pack.PayRedemption
                - operationsPaid - paidOnBundles - returnAmount;

            // Update consumption state
            pack.IsConsumed = availableMoney <= 0;

            await db.SaveChangesAsync();
        }
        /// <summary>
        /// Searches patient bundles limited to the user's branches. Returns null on any error after
        /// logging it.
        /// </summary>
        public async Task<HealthyPlusCore.Models.SearchResponseViewModel> Search(PatientBundleSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // This call may replace model.ClinicBranchList, so it must run before the helper
                // reads the model.
                await this.ApplyBranchFilter(model, clinicUserId);
                // الصلاحية: عرض تفاصيل المرتجعات الموقعة
                bool canSeeSealedReturns = await _clinicUserService.CheckPermission(
                    clinicUserId, clinicId,
                    HealthyPlusCore.Enums.Table.PartTypeEnum.PatientBundle,
                    HealthyPlusCore.Enums.Table.PermissionTypeEnum.SignReturnedDetails);
                // The permission flag is passed to the helper, which decides how much of the
                // sealed return details the result shows.
                return await _patientBundleCommonHelper.Search(model, clinicId, canSeeSealedReturns);
            }
            catch (Exception ex)
            {
                await base.LogError(ex
                   , model);
                return null;
            }
        }
        /// <summary>
        /// Builds the same filtered rows as Search, writes them to an xlsx file at a report path
        /// for this clinic and user, and returns that path. Returns null on error.
        /// </summary>
        public async Task<string> ExportPatientBundleReport(PatientBundleSearchModel model, int clinicId, string clinicUserId, string lang)
        {
            try
            {
                await this.ApplyBranchFilter(model, clinicUserId);
                bool canSeeSealedReturns = await _clinicUserService.CheckPermission(
                    clinicUserId, clinicId,
                    HealthyPlusCore.Enums.Table.PartTypeEnum.PatientBundle,
                    HealthyPlusCore.Enums.Table.PermissionTypeEnum.SignReturnedDetails);
                List<PatientBundleExportRow> resultList = await _patientBundleCommonHelper.GetExportRows(model, clinicId, canSeeSealedReturns);
                var filePath = _fileHelper.GetReportPath(clinicId, clinicUserId, "PatientBundleReport", "xlsx");
                ExportPatientBundleReportToExcel(resultList, filePath, lang);
                return filePath;
            }
            catch (Exception ex)
            {
                await base.LogError(ex
                   , model);
                return null;
            }
        }
        /// <summary>
        /// A null or empty branch list is filled with the user's branches, so an unfiltered request
        /// still covers only those branches. A supplied list is passed to the base branch check
        /// instead.
        /// </summary>
        private async Task ApplyBranchFilter(PatientBundleSearchModel model, string clinicUserId)
        {
            if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
            {
                model.ClinicBranchList = await this.GetClinicUserBranches(clinicUserId);
            }
            else
            {
                await this.CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
            }
        }
        /// <summary>
        /// Writes a title in row 1, a 17-column header in row 2 and one row per item from row 3,
        /// then saves the workbook to the given path. The lang value only switches the sheet to
        /// right-to-left when it equals "ar"; the title and headers are the same for every
        /// language.
        /// </summary>
        public static void ExportPatientBundleReportToExcel(List<PatientBundleExportRow> data, string filePath,string lang)
        {
            using (var workbook = new ClosedXML.Excel.XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("data");
                if (lang == "ar")
                {
                    worksheet.RightToLeft = true;
                }
                int startRow = 1;
                worksheet.Cell(startRow, 1).Value = "تقرير البحث في الباقات والعروض";
                // The title is merged across all 17 data columns, so the range must change if
                // columns are added or removed.
                worksheet.Range(startRow, 1, startRow, 17).Merge();
                var titleCell = worksheet.Cell(startRow, 1);
                titleCell.Style.Font.Bold = true;
                titleCell.Style.Font.FontSize = 24;
                titleCell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGreen;
                titleCell.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;

                startRow = startRow + 1;
                worksheet.Cell(startRow, 1).Value = "الكود";
                worksheet.Cell(startRow, 2).Value = "المريض";
                worksheet.Cell(startRow, 3).Value = "الباقة";
                worksheet.Cell(startRow, 4).Value = "الحالة";
                worksheet.Cell(startRow, 5).Value = "تاريخ الشراء";
                worksheet.Cell(startRow, 6).Value = "تاريخ الانتهاء";
                worksheet.Cell(startRow, 7).Value = "الفرع";
                worksheet.Cell(startRow, 8).Value = "الإجمالي";
                worksheet.Cell(startRow, 9).Value = "المدفوع";
                worksheet.Cell(startRow, 10).Value = "المتبقي";
                worksheet.Cell(startRow, 11).Value = "الخدمة";
                worksheet.Cell(startRow, 12).Value = "العدد";
                worksheet.Cell(startRow, 13).Value = "السعر";
                worksheet.Cell(startRow, 14).Value = "المستهلك";
                worksheet.Cell(startRow, 15).Value = "المحول";
                worksheet.Cell(startRow, 16).Value = "المتبقي (عدد)";
                worksheet.Cell(startRow, 17).Value = "المبلغ المتبقي";
                var headerRange = worksheet.Range(startRow, 1, startRow, 17);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
                headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                headerRange.Style.Font.FontSize = 14;
                // Freezing and print-repeating the header row keeps it visible while scrolling and
                // on every printed page.
                worksheet.SheetView.FreezeRows(startRow);
                worksheet.PageSetup.SetRowsToRepeatAtTop($"{startRow}:{startRow}");
                // Builds an ar-EG culture with the digit settings below and uses it as the format
                // provider for every date string in the sheet, including the page header date.
                var arSa = new System.Globalization.CultureInfo("ar-EG");
                arSa.NumberFormat.NativeDigits = new[] { "٠", "١", "٢", "٣", "٤", "٥", "٦", "٧", "٨", "٩" };
                arSa.NumberFormat.DigitSubstitution = System.Globalization.DigitShapes.NativeNational;
                for (int i = 0; i < data.Count; i++)
                {
                    // Data starts one row below the header. For example, item 0 goes to row 3 and
                    // item 4 to row 7.
                    var rowIndex = i + startRow + 1;
                    var item = data[i];
                    worksheet.Cell(rowIndex, 1).Value = item.Code;
                    worksheet.Cell(rowIndex, 2).Value = item.PatientName;
                    worksheet.Cell(rowIndex, 3).Value = item.BundleName;
                    worksheet.Cell(rowIndex, 4).Value = item.Status;
                    // Dates are written as formatted text, and left empty when null. They
                    // therefore sort and filter in Excel as strings, not as date values.
                    if (item.PurchaseDate != null)
                    {
                        worksheet.Cell(rowIndex, 5).SetValue(item.PurchaseDate?.ToString("dd / MM / yyyy", arSa));
                    }

                    if (item.ExpirationDate != null)
                    {
                        worksheet.Cell(rowIndex, 6).SetValue(item.ExpirationDate?.ToString("dd / MM / yyyy", arSa));
                    }

                    worksheet.Cell(rowIndex, 7).Value = item.ClinicBranch;
                    // The money columns 8, 9, 10, 13 and 17 get a two-decimal thousands format.
                    // The count columns 12, 14, 15 and 16 keep Excel's default format.
                    worksheet.Cell(rowIndex, 8).Value = item.TotalPrice;
                    worksheet.Cell(rowIndex, 8).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(rowIndex, 9).Value = item.TotalPaid;
                    worksheet.Cell(rowIndex, 9).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(rowIndex, 10).Value = item.OverdueReceivables;
                    worksheet.Cell(rowIndex, 10).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(rowIndex, 11).Value = item.OperationName;
                    worksheet.Cell(rowIndex, 12).Value = item.Count;
                    worksheet.Cell(rowIndex, 13).Value = item.Price;
                    worksheet.Cell(rowIndex, 13).Style.NumberFormat.Format = "#,##0.00";
                    worksheet.Cell(rowIndex, 14).Value = item.TotalConsuming;
                    worksheet.Cell(rowIndex, 15).Value = item.TotalTransfer;
                    worksheet.Cell(rowIndex, 16).Value = item.RemainingCount;
                    worksheet.Cell(rowIndex, 17).Value = item.RemainingMoney;
                    worksheet.Cell(rowIndex, 17).Style.NumberFormat.Format = "#,##0.00";
                    for (int j = 1; j <= 17; j++)
                    {
                        worksheet.Cell(rowIndex, j).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Right;
                    }
                }
                worksheet.Columns().AdjustToContents();
                // The filter covers the header plus every data row. With 5 items that is rows 2 to
                // 7. It is skipped when there are no rows.
                if (data.Count > 0)
                {
                    worksheet.Range(startRow, 1, startRow + data.Count, 17).SetAutoFilter();
                }
                // &P and &N are Excel header codes for the current page number and the total page
                // count. The left header uses the server's local DateTime.Now.
                worksheet.PageSetup.Header.Right.AddText("Page &P of &N");
                worksheet.PageSetup.Header.Left.AddText(DateTime.Now.ToString("dd / MM / yyyy", arSa));
                workbook.SaveAs(filePath);
            }
        }
        /// <summary>
        /// Marks as Expired every patient bundle in the clinic that is not Expired or Completed,
        /// not flagged IsCompleted, and whose expiration date has passed in UTC. Bundles with no
        /// expiration date never expire.
        /// </summary>
        public async Task SetExpiredBundles(int clinicId)
        {
            try
            {
                var patientBundleIds = await this.db.PatientBundles
                    .Where(s => s.PatientBundleStatus != HealthyPlusCore.Enums.Table.PatientBundleStatusEnum.Expired &&
                         s.PatientBundleStatus != HealthyPlusCore.Enums.Table.PatientBundleStatusEnum.Completed &&
                         s.ClinicId == clinicId && s.IsCompleted == false &&
                         s.ExpirationDate != null && DateTime.UtcNow > s.ExpirationDate)
                    .Select(s => s.PatientBundleId)
                    .ToListAsync();
                // Each bundle is reloaded by id and saved on its own, with no transaction. Bundles
                // updated before an exception stay updated, and the error is only logged.
                foreach (int id in patientBundleIds)
                {
                    var patientBundle = await db.PatientBundles
                   .FirstOrDefaultAsync(x => x.PatientBundleId == id && x.ClinicId == clinicId);
                    if (patientBundle == null)
                    {
                        return;
                    }
                    patientBundle.PatientBundleStatus = HealthyPlusCore.Enums.Table.PatientBundleStatusEnum.Expired;
                    await this.db.SaveChangesAsync();
                }
                return;
            }
            catch (Exception ex)
            {
                await base.LogError(ex
                   , new { clinicId = clinicId });
                return;
            }
        }
        /// <summary>
        /// Pays a patient bundle's outstanding balance from the patient's money transactions that
        /// still hold unallocated money, taking the oldest first. Returns an anonymous summary of
        /// settled amount, total, paid and remaining, or null on failure.
        /// </summary>
        public async System.Threading.Tasks.Task<object> FixPaymentAllocation(
            int patientBundleId, int clinicId, string clinicUserId)
        {
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = this.db.Database.BeginTransaction();
            try
            {
                // 1. Load bundle with all relations
                PatientBundle bundle = await this.db.PatientBundles
                    .Include(b => b.PatientBundlePayment)
                    .Include(b => b.PatientBundlePatientPackage)
                    .Include(b => b.ReturnedPatientBundle)
                    .FirstOrDefaultAsync(b => b.PatientBundleId == patientBundleId
                                           && b.ClinicId == clinicId)
                    ?? throw new Exception("Patient Bundle Not Found");

                // 2. Reject bundles that have any refund
                if (bundle.ReturnedPatientBundle.Any())
                {
                    throw new Exception("Cannot fix allocation for a refunded bundle");
                }

                // 3. Calculate the amount the bundle owes that isn't settled yet (net paid)
                float paid = bundle.PatientBundlePayment.Sum(p => p.PayCash + p.PayVisa)
                           + bundle.PatientBundlePatientPackage.Sum(p => p.Paid)
                           - bundle.ReturnedPatientBundle.Sum(r => r.Money);
                // For example, TotalPrice 1000, cash and card payments of 600 and package payments
                // of 100 give paid 700 and due 300.
                float due = (float)bundle.TotalPrice - paid;

                if (due <= 0)
                {
                    // Nothing is owed, so the empty transaction is committed and a summary with
                    // SettledAmount 0 is returned.
                    await transaction.CommitAsync();
                    return new { SettledAmount = 0f, TotalPrice = bundle.TotalPrice, Paid = paid, Remaining = 0f };
                }

                // 4. Find available deposits (unallocated) from old transactions
                string utcOffsetStr;
                DateTime transactionDate;

                // Users without Edit permission on PatientBundleTransactionDate get the current
                // UTC time shifted by the branch's UTC offset. Users with it get plain UTC time.
                if (!await this._clinicUserService.CheckPermission(
                    clinicUserId, clinicId,
                    HealthyPlusCore.Enums.Table.PartTypeEnum.PatientBundleTransactionDate,
                    HealthyPlusCore.Enums.Table.PermissionTypeEnum.Edit))
                {
                    utcOffsetStr = await GetUtcOffsetByClinicBranch(bundle.ClinicBranchId);

                    // The offset string must parse as a TimeSpan; for example, "03:00" adds three
                    // hours. An unparsable value aborts the whole settlement.
                    if (!TimeSpan.TryParse(utcOffsetStr, out TimeSpan outUtcOffset))
                        throw new Exception("Invalid UTC offset format: " + utcOffsetStr + ".");

                    transactionDate = DateTime.UtcNow.Add(outUtcOffset);
                }
                else
                {
                    transactionDate = DateTime.UtcNow;
                }

                // Loads every money transaction of the patient in this clinic, oldest first, with
                // the receipts and bundle payments already drawn from each one.
                var transactions = await this.db.PatientMoneyTransactions
                    .Include(t => t.OperationRecordReceipt)
                    .Include(t => t.SalesBillReceipt)
                    .Include(t => t.PatientBundlePayment)
                    .Where(t => t.ClinicId == clinicId && t.PatientId == bundle.PatientId)
                    .OrderBy(t => t.TransactionDate)
                    .ToListAsync();

                float remainingDue = due;
                float totalFixed = 0;

                foreach (var tx in transactions)
                {
                    if (remainingDue <= 0) break;
                    float allocatedSum = 0f;
                    if(tx.OperationRecordReceipt != null )
                    {
                        allocatedSum += tx.OperationRecordReceipt.Sum(r => r.Paid);
                    }
                    if(tx.SalesBillReceipt != null)
                    {
                        allocatedSum += tx.SalesBillReceipt.Sum(r => r.Paid);
                    }
                    if(tx.PatientBundlePayment != null)
                    {
                        allocatedSum += tx.PatientBundlePayment.Sum(p => p.PayCash + p.PayVisa);
                    }
                    
                    // A transaction's free balance is its cash plus card amount, minus its refund,
                    // minus everything already allocated to operation receipts, sales bills and
                    // bundle payments.
                    float deposit = (tx.PayCash + tx.PayVisa - tx.Refund) - allocatedSum;

                    // A transaction with no free balance is skipped. For example, 500 paid with
                    // 300 allocated leaves 200. Against 350 due, 200 is taken and 150 remains,
                    // which the next transaction with free balance covers.
                    if (deposit <= 0) continue;

                    // 5. Take what's needed or all of it – clamp to total available deposit
                    float take = (deposit >= remainingDue ? remainingDue : deposit);

                    // 6. Create PatientBundlePayment record
                    PatientBundlePayment payment = new PatientBundlePayment
                    {
                        PatientBundleId = bundle.PatientBundleId,
                        PatientMoneyTransactionId = tx.PatientMoneyTransactionId,
                        PayCash = take,
                        PayVisa = 0,
                        TransactionDate = transactionDate,
                        ClinicBranchId = bundle.ClinicBranchId,
                        ClinicId = clinicId,
                        CreatedDate = DateTime.UtcNow,
                        CreatedId = clinicUserId,
                        Code = await base.NextCode<PatientBundlePayment>(clinicId),
                        Notes = "تسوية تلقائية من رصيد المريض المدفوع مقدمًا",
                    };
                    await db.PatientBundlePayments.AddAsync(payment);

                    // Save immediately
                    await db.SaveChangesAsync();

                    // 7. Update totals
                    totalFixed += take;
                    remainingDue -= take;
                }

                // The patient bundle is locked only when some amount was actually settled. When no
                // deposit was available, it is left as it was.
                if (totalFixed > 0)
                {
                    // 9. Lock the bundle so it cannot be edited afterwards
                    bundle.IsLock = true;
                    bundle.ModifiedId = clinicUserId;
                    bundle.ModifiedDate = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }

                await transaction.CommitAsync();

                // The summary adds the settled amount to the earlier paid figure instead of
                // reloading from the database. For example, 700 paid plus 200 settled gives Paid
                // 900 and Remaining 100 on a total of 1000.
                paid += totalFixed;
                return new
                {
                    SettledAmount = totalFixed,
                    TotalPrice = bundle.TotalPrice,
                    Paid = paid,
                    Remaining = (float)bundle.TotalPrice - paid
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await base.LogError(ex, new { PatientBundleId = patientBundleId });
                return null; // return null to signal failure
            }
            finally
            {
                transaction?.Dispose();
            }
        }
        /// <summary>
        /// Throws when a template cannot be sold: it is inactive, its sales limit is reached, its
        /// start date is still ahead, or its end date has passed. All comparisons use the current
        /// UTC time.
        /// </summary>
        private async Task CheckInsertValidation(Bundle bundle, int clinicId)
        {
            if (bundle.IsActive == false)
            {
                throw new Exception("Bundle Not Active");
            }
           
            // Counts every patient bundle ever created from this template in the clinic, whatever
            // its status.
            int bundleCount = await this.db.PatientBundles.Where(s => s.ClinicId == clinicId &&
                 s.BundleId == bundle.BundleId).CountAsync();
            // For example, LimitedNumber 10 with 10 existing sales throws, while 9 existing sales
            // allow one more. A null limit means no cap.
            if (bundle.LimitedNumber != null && bundle.LimitedNumber <= bundleCount)
            {
                throw new Exception("Bundle Limited Number Finished");
            }
            if (bundle.StartDate != null && bundle.StartDate.Value > DateTime.UtcNow)
            {
                if (bundle.StartDate.Value != DateTime.UtcNow)
                {
                    throw new Exception("Bundle is Not Come");
                }
            }
            // A null EndDate means the template never ends, and a null StartDate means it is
            // available from the start.
            if (bundle.EndDate != null && DateTime.UtcNow > bundle.EndDate.Value)
            {
                throw new Exception("Bundle is Expired");
            }
        }
    }
}
