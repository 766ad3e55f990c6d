/*
 * Creates, edits and deletes a clinic's sales bills together with their items, consumable records,
 * drug locks, receipts and company money records, with each operation inside one database
 * transaction. Insert and Edit first check the discount permission. Without it, every item
 * discount is cleared and the bill total is just count times price. With it, CalculateItemTotal
 * runs per item and the bill discount adds up count times item discount. Both then verify the
 * stock for the user, save items and their consumables, normalize the company and sync company
 * money before committing, while Delete undoes receipts, unused patient payments and all linked
 * rows.
 */
using AutoMapper;
using ClinicModel.PatientSection;
using ClinicModel.StockTransactionSection.Sales;
using ClinicService.ClinicSection;
using ClinicService.ClinicUserSection;
using ClinicService.PatientSection.Lookup;
using ClinicService.StockTransactionSection.Helper;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusCore.Models;

namespace ClinicService.StockTransactionSection.Sales
{
    public partial class SalesBillService
        : BaseBusinessService<SalesBill, SalesBillViewModel>, ISalesBillService
    {
        private IClinicUserService clinicUserService;
        private ISalesBillHelper salesBillHelper;
        private IFileHelper fileHelper;
        /// <summary>
        /// Used only by Delete, to remove the visa, cash and refund clinic money entries of a
        /// patient payment that is no longer referenced.
        /// </summary>
        private IClinicMoneyTransactionService clinicMoneyTransactionService;
        /// <summary>
        /// Insert and Edit call it after their saves to sync company money for the bill, and Delete
        /// calls it to remove that money by bill id.
        /// </summary>
        private ICompanyMoneyTransactionSyncHelper companyMoneyTransactionSyncHelper;

        public SalesBillService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
            IClinicUserService clinicUserService, ISalesBillHelper salesBillHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor,
            IFileHelper fileHelper, IClinicMoneyTransactionService clinicMoneyTransactionService,
            ICompanyMoneyTransactionSyncHelper companyMoneyTransactionSyncHelper)
            : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.clinicUserService = clinicUserService;
            this.salesBillHelper = salesBillHelper;
            this.fileHelper = fileHelper;
            this.clinicMoneyTransactionService = clinicMoneyTransactionService;
            this.companyMoneyTransactionSyncHelper = companyMoneyTransactionSyncHelper;
        }

        /// <summary>
        /// Throws on every call, so the base class listing can't be reached through this service.
        /// </summary>
        public override Task<List<SalesBillViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Returns null for a bill with no items; otherwise it saves the bill, items and
        /// consumables in one transaction and returns GetById for the new bill. On any exception it
        /// rolls back, logs the model and rethrows.
        /// </summary>
        public async Task<object> Insert(SalesBillViewModel model, int clinicId, string clinicUserId)
        {
            // Returns before a transaction is opened, so an empty bill writes nothing.
            if (model.SalesBillItem.Count == 0)
            {
                return null;
            }
            var transaction = db.Database.BeginTransaction();
            try
            {
                bool check = await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.CashRegisterModule, PermissionTypeEnum.DiscountPermission); // لو الدسكاونت مسموح بيه ممكن يعمل كل حاجة و يظبطها
                if (!check)
                {
                    model.Discount = 0;
                }

                // Runs before any write; an exception from it is caught below and rolls back the
                // still empty transaction.
                await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);

                SalesBill p = Mapper.Map<SalesBill>(model);
                // Clearing the mapped Patient keeps AddAsync from also tracking a patient object
                // along with the bill.
                p.Patient = null;
                p = await Set4C(p, clinicId, clinicUserId);
                // Items, Total and Discount are rebuilt from the model's items, so totals sent by
                // the client are replaced. Example with permission: item A count 2, price 10,
                // discount 1, and item B count 1, price 5, discount 0, give Total 25 and Discount
                // 2.
                p.SalesBillItem = new List<SalesBillItem>();
                p.Total = 0;
                p.Discount = 0;

                int i = 0;
                // Item codes are consecutive from one NextCode value taken before anything is
                // saved. If it returns 40, three items get codes 40, 41 and 42.
                var firstCode = await NextCode<SalesBillItem>(clinicId);
                var nextCode = firstCode;
                if (model.SalesBillItem != null && model.SalesBillItem.Count > 0)
                {
                    foreach (SalesBillItemViewModel item in model.SalesBillItem)
                    {
                        if (!check)
                        {
                            item.ItemDiscount = 0;
                            item.ItemDiscountPercentage = 0;
                            item.IsPercentage = false;
                            p.Total += item.Count * item.ItemPrice;
                        }
                        else
                        {
                            CalculateItemTotal(item);
                            p.Total += (item.Count * item.ItemPrice);
                            p.Discount += (item.Count * item.ItemDiscount);
                        }

                        SalesBillItem SalesBillItem = Mapper.Map<SalesBillItem>(item);
                        SalesBillItem.ClinicId = clinicId;
                        // The new bill's key is not assigned yet; the SalesBill reference set
                        // below lets the context fill the item's foreign key when the bill is
                        // saved.
                        SalesBillItem.SalesBillId = p.SalesBillId;
                        SalesBillItem.CreatedDate = DateTime.UtcNow;
                        SalesBillItem.CreatedId = clinicUserId;
                        SalesBillItem.Code = nextCode + i;
                        SalesBillItem.SalesBill = p;

                        p.SalesBillItem.Add(SalesBillItem);
                        // Each sold drug is flagged IsLock; the drug is tracked, so the next
                        // SaveChangesAsync writes the flag.
                        var drug = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                        if (drug != null)
                        {
                            drug.IsLock = true;
                        }
                        i++;
                    }
                }

                // Runs before the bill is added, so the normalized company fields go out with the
                // first insert.
                await NormalizeSalesBillCompanyAsync(p, clinicId);

                await db.SalesBills.AddAsync(p);
                // This first save assigns the item ids that the consumable records below refer to.
                await db.SaveChangesAsync();

                // Consumable codes follow the same consecutive scheme, with idx matching the order
                // of the items in p.SalesBillItem.
                var consumableCode = await NextCode<SalesBillConsumable>(clinicId);
                for (int idx = 0; idx < p.SalesBillItem.Count; idx++)
                {
                    var sbi = p.SalesBillItem.ElementAt(idx);
                    await SalesBillConsumableService.CreateForSalesBillItem(db, sbi, clinicId, clinicUserId, consumableCode + idx);
                }
                await db.SaveChangesAsync();

                // The sync runs before the commit, so an exception from it rolls back the whole
                // bill.
                await companyMoneyTransactionSyncHelper.SyncFromSalesBillAsync(p, clinicId, clinicUserId);
                await transaction.CommitAsync();
                // Called after the commit, so it reads the committed bill.
                return await GetById(p.SalesBillId, clinicId, clinicUserId);
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                await LogError(e, model);
                throw;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Returns null when the id is missing, when there are no items, or when no bill with that
        /// id exists in this clinic; this lookup happens before the transaction starts. Otherwise
        /// it returns GetById for the edited bill. Failures roll back, are logged and are rethrown.
        /// </summary>
        public async Task<object> Edit(SalesBillViewModel model, int clinicId, string clinicUserId)
        {
            if (!model.SalesBillId.HasValue || model.SalesBillItem.Count == 0)
            {
                return null;
            }
            SalesBill? bill = await db.SalesBills.Where(s => s.ClinicId == clinicId && s.SalesBillId == model.SalesBillId).Include(s => s.SalesBillItem).FirstOrDefaultAsync();
            SalesBill? data = bill;
            if (data == null)
            {
                return null;
            }

            var transaction = db.Database.BeginTransaction();
            try
            {
                bool check = await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.CashRegisterModule, PermissionTypeEnum.DiscountPermission); // لو الدسكاونت مسموح بيه ممكن يعمل كل حاجة و يظبطها
                if (!check)
                {
                    model.Discount = 0;
                }

                await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);

                // The totals are rebuilt into the model, and base.Edit later copies them onto the
                // stored bill.
                model.Total = 0;
                model.Discount = 0;
                if (model.SalesBillItem != null && model.SalesBillItem.Count > 0)
                {
                    foreach (SalesBillItemViewModel item in model.SalesBillItem)
                    {
                        if (!check)
                        {
                            item.ItemDiscount = 0;
                            item.ItemDiscountPercentage = 0;
                            item.IsPercentage = false;
                            model.Total += item.Count * item.ItemPrice;
                        }
                        else
                        {
                            CalculateItemTotal(item);
                            model.Total += item.Count * item.ItemPrice;
                            model.Discount += item.Count * item.ItemDiscount;
                        }

                        // An incoming item is matched by id only within this bill and clinic. With
                        // no match, a new item is created with its own NextCode and saved at once,
                        // so its consumable can refer to its id.
                        SalesBillItem? i = await db.SalesBillItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.SalesBillId == data.SalesBillId && s.SalesBillItemId == item.SalesBillItemId);
                        if (i == null)
                        {
                            i = Mapper.Map<SalesBillItem>(item);
                            i.ClinicId = clinicId;
                            i.SalesBillId = data.SalesBillId;
                            i.Code = await NextCode<SalesBillItem>(clinicId);
                            i.CreatedId = clinicUserId;
                            i.CreatedDate = DateTime.UtcNow;
                            db.SalesBillItems.Add(i);
                            await db.SaveChangesAsync();

                            var itemCode = await NextCode<SalesBillConsumable>(clinicId);
                            await SalesBillConsumableService.CreateForSalesBillItem(db, i, clinicId, clinicUserId, itemCode);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            i.DrugId = item.DrugId;
                            i.DrugUnitId = item.DrugUnitId;
                            i.Count = item.Count;
                            i.Notes = item.Notes;
                            i.ItemPrice = item.ItemPrice;
                            i.ItemDiscount = item.ItemDiscount;
                            i.ExpirationDate = item.ExpirationDate;
                            // Only the fields listed above are copied onto an existing item before
                            // it is saved; the item is then reassigned from Set2M.
                            i = i.Set2M(clinicUserId);
                            await db.SaveChangesAsync();
                        }

                        var drug = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                        if (drug != null)
                        {
                            drug.IsLock = true;
                        }
                    }
                }

                // Only ids that belong to this bill and clinic are removed. The one consumable
                // linked to each item is removed with it, and these removals are written by a
                // later SaveChangesAsync.
                if (model.SalesBillItem_Delete != null && model.SalesBillItem_Delete.Count > 0)
                {
                    foreach (int item in model.SalesBillItem_Delete)
                    {
                        SalesBillItem? i = await db.SalesBillItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.SalesBillId == data.SalesBillId && s.SalesBillItemId == item);
                        if (i != null)
                        {
                            var consumable = await db.SalesBillConsumables.FirstOrDefaultAsync(s => s.SalesBillItemId == i.SalesBillItemId);
                            if (consumable != null)
                            {
                                db.SalesBillConsumables.Remove(consumable);
                            }
                            db.SalesBillItems.Remove(i);
                        }
                    }
                }

                // Items, the delete list, the patient and the patient company are left out of the
                // generic base.Edit copy, because the items were handled above. The names are
                // added to the shared skipedProperty list.
                skipedProperty.AddRange(new List<string>
                {
                    nameof(SalesBillViewModel.SalesBillItem),
                    nameof(SalesBillViewModel.SalesBillItem_Delete),
                    nameof(SalesBillViewModel.Patient),
                    nameof(SalesBillViewModel.PatientCompanyId),
                });
                SalesBillViewModel? vm = await base.Edit(model, clinicId, clinicUserId);
                // A missing result throws, so the catch rolls back the item changes made above.
                if (vm == null || !vm.SalesBillId.HasValue)
                {
                    throw new Exception("Sales Bill Not Found");
                }
                // The bill is read again after base.Edit. Its CompanyId is taken from the model,
                // then normalized and saved before company money is synced from it.
                SalesBill? edited = await db.SalesBills.FirstAsync(s => s.SalesBillId == data.SalesBillId && s.ClinicId == clinicId);
                SalesBill billForSync = edited;
                billForSync.CompanyId = model.CompanyId;
                await NormalizeSalesBillCompanyAsync(billForSync, clinicId);
                await db.SaveChangesAsync();

                await companyMoneyTransactionSyncHelper.SyncFromSalesBillAsync(edited, clinicId, clinicUserId);

                await transaction.CommitAsync();

                return await GetById(data.SalesBillId, clinicId, clinicUserId);
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                await LogError(e, model);
                throw;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Returns true after a full commit. On any exception it rolls back, logs the id and
        /// returns false instead of rethrowing, unlike Insert and Edit.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                var sQ = db.SalesBills
                    .Where(s => s.ClinicId == clinicId && s.SalesBillId == id)
                    .Include(s => s.SalesBillItem)
                    .Include(s => s.SalesBillReceipt)
                    .Include(s => s.ReturnedSalesBill);

                SalesBill? data = await sQ.FirstOrDefaultAsync();
                if (data == null)
                {
                    throw new Exception("Sales bill Not Found");
                }

                // A bill with any return documents can't be deleted, and the exception leads to
                // false.
                if (data.ReturnedSalesBill.Count > 0)
                {
                    throw new Exception("Cannot delete a sales bill that has return documents.");
                }

                // The payment ids are collected before the receipts are removed, because the
                // receipts are the only link from the bill to those payments.
                var linkedTransactionIds = data.SalesBillReceipt
                    .Where(r => r.PatientMoneyTransactionId.HasValue)
                    .Select(r => r.PatientMoneyTransactionId!.Value)
                    .Distinct()
                    .ToList();

                // Receipts are removed and the bill is marked unpaid, then saved first, so the
                // usage checks below no longer count this bill's own receipts.
                db.SalesBillReceipts.RemoveRange(data.SalesBillReceipt);
                data.IsPaid = false;
                await db.SaveChangesAsync();

                foreach (var transactionId in linkedTransactionIds)
                {
                    // A payment is kept while any operation receipt or other sales receipt in the
                    // clinic still uses it. The sales check is queried only when the operation
                    // check finds nothing.
                    var usedInOperation = await db.OperationRecordReceipts.AnyAsync(s => s.ClinicId == clinicId && s.PatientMoneyTransactionId == transactionId);
                    var usedInSales = !usedInOperation && await db.SalesBillReceipts.AnyAsync(s => s.ClinicId == clinicId && s.PatientMoneyTransactionId == transactionId);

                    if (!usedInOperation && !usedInSales)
                    {
                        var patientMoneyTransaction = await db.PatientMoneyTransactions.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.PatientMoneyTransactionId == transactionId);
                        if (patientMoneyTransaction != null)
                        {
                            // The payment is removed and saved before its clinic money entries;
                            // each of the visa, cash and refund entries that is set is then
                            // removed as a patient transaction.
                            db.PatientMoneyTransactions.Remove(patientMoneyTransaction);
                            await db.SaveChangesAsync();

                            if (patientMoneyTransaction.VisaClinicMoneyTransactionId != null)
                            {
                                await clinicMoneyTransactionService.Remove(
                                    clinicId,
                                    patientMoneyTransaction.VisaClinicMoneyTransactionId.Value,
                                    ClinicMoneyTransactionTypeEnum.Patient);
                            }
                            if (patientMoneyTransaction.CashClinicMoneyTransactionId != null)
                            {
                                await clinicMoneyTransactionService.Remove(
                                    clinicId,
                                    patientMoneyTransaction.CashClinicMoneyTransactionId.Value,
                                    ClinicMoneyTransactionTypeEnum.Patient);
                            }
                            if (patientMoneyTransaction.RefundClinicMoneyTransactionId != null)
                            {
                                await clinicMoneyTransactionService.Remove(
                                    clinicId,
                                    patientMoneyTransaction.RefundClinicMoneyTransactionId.Value,
                                    ClinicMoneyTransactionTypeEnum.Patient);
                            }
                        }
                    }
                }

                // Company money for the bill is removed by bill id before the bill rows go.
                await companyMoneyTransactionSyncHelper.RemoveForSalesBillAsync(id, clinicId);

                db.SalesBillItems.RemoveRange(data.SalesBillItem);

                // Consumables are found by bill id, not per item, so every consumable of the bill
                // is removed, including any whose item was already gone.
                var consumables = await db.SalesBillConsumables
                    .Where(s => s.ClinicId == clinicId && s.SalesBillId == id)
                    .ToListAsync();
                db.SalesBillConsumables.RemoveRange(consumables);

                db.SalesBills.Remove(data);
                // Items, consumables and the bill are removed in this one save before the commit.
                await db.SaveChangesAsync();

                await transaction.CommitAsync();
                return true;
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                await LogError(e, id);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }
    }
}
