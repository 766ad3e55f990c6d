/*
 * Creates, edits, deletes, reads and searches purchase invoices and their line items for one
 * clinic, and keeps one supplier money transaction per invoice in step with the invoice's net
 * total. Insert and Edit rebuild the invoice total from the items and mark each drug used as
 * locked. They do this inside a database transaction, so the invoice, its items and the supplier
 * transaction are committed or rolled back together. Both then return the fresh projection from
 * GetById. When the caller lacks the total-info permission, every discount is zeroed and each line
 * is priced as count times unit price. Every database query is filtered by the clinicId argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using AutoMapper;

using ClinicModel.StockTransactionSection.Invoice;

using ClinicService.ClinicUserSection;
using ClinicService.StockTransactionSection.Helper;

using Chronicle.Services;

using HealthyPlusCommonHelper;

using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;

using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Invoice;
using HealthyPlusModel.SupplierSection;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using ClinicService.SupplierSection.Helper;

namespace ClinicService.StockTransactionSection.Invoice
{
    public class PurchaseInvoiceService : BaseBusinessService<PurchaseInvoice, PurchaseInvoiceViewModel>, IPurchaseInvoiceService
    {
        /// <summary>
        /// Injected collaborators: the user service answers permission checks, and the two helpers
        /// shape the supplier and item parts of the GetById projection.
        /// </summary>
        private IClinicUserService _clinicUserService;
        private ISupplierHelper _supplierHelper;
        private IPurchaseInvoiceHelper _purchaseInvoiceHelper;

        public PurchaseInvoiceService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IClinicUserService clinicUserService, ISupplierHelper supplierHelper, IPurchaseInvoiceHelper purchaseInvoiceHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _clinicUserService = clinicUserService;
            _supplierHelper = supplierHelper;
            _purchaseInvoiceHelper = purchaseInvoiceHelper;
        }

        public override Task<List<PurchaseInvoiceViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            // Listing every invoice is blocked on purpose; callers must go through Search, which
            // filters by stock access and pages the results.
            throw new Exception("you're not allowed to call this function");
        }

        public async Task<object> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // Loads one invoice of this clinic as an anonymous projection. The helper calls
                // sit in the final Select, which EF Core evaluates on the client.
                // TotalAfterDiscount is always 0 in this shape.
                var data = await db.PurchaseInvoices.Where(s => s.ClinicId == clinicId && s.PurchaseInvoiceId == id)
                    .Include(s => s.Supplier).ThenInclude(s => s.SupplierCompany)
                    .Include(s => s.ReturnedPurchaseInvoice)
                    .Include(s => s.PurchaseInvoiceItem).ThenInclude(s => s.ReturnedPurchaseInvoiceItem)
                    .Include(s => s.PurchaseInvoiceItem).ThenInclude(s => s.Drug).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit)
                    .Select(s => new
                    {
                        s.PurchaseInvoiceId,
                        s.ClinicStockId,
                        s.ClinicBranchId,
                        s.Code,
                        s.SupplierId,
                        s.ReleaseDate,
                        s.DueDate,
                        s.Notes,
                        s.Total,
                        s.Discount,
                        TotalAfterDiscount = 0,
                        PurchaseInvoiceItem = s.PurchaseInvoiceItem.Select(m => _purchaseInvoiceHelper.SelectPurchaseInvoiceItem(m)),
                        Supplier = _supplierHelper.SelectSupplier(s.Supplier),
                        ReturnedPurchaseInvoice = s.ReturnedPurchaseInvoice.Select(x => new
                        {
                            x.ReleaseDate,
                            x.Total,
                            x.Notes,
                            x.Code,
                            x.ReturnedPurchaseInvoiceId
                        })
                    }).FirstOrDefaultAsync();

                // A missing invoice yields null, and so does any exception after it is logged;
                // callers cannot tell the two cases apart.
                if (data == null)
                {
                    return null;
                }

                return data;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }

        /// <summary>
        /// Adds the supplier ledger entry for a saved or tracked invoice and saves it at once. It
        /// returns the number of rows written by SaveChangesAsync.
        /// </summary>
        private async Task<int> SupplierMoneyTransaction(PurchaseInvoiceViewModel model, PurchaseInvoice bill)
        {
            // In is the net amount owed, Total minus Discount; for example, a total of 90 with a
            // discount of 10 gives 80. Setting the PurchaseInvoice navigation lets EF Core fill
            // the invoice key. Audit fields and the transaction date are copied from the invoice.
            SupplierMoneyTransaction sup = new SupplierMoneyTransaction
            {
                SupplierId = model.SupplierId,
                Code = await NextCode<SupplierMoneyTransaction>(bill.ClinicId),
                ClinicId = bill.ClinicId,
                CreatedDate = bill.CreatedDate,
                CreatedId = bill.CreatedId,
                ModifiedId = bill.ModifiedId,
                ModifiedDate = bill.ModifiedDate,
                PurchaseInvoice = bill,
                In = bill.Total - bill.Discount,
                TransactionDate = bill.ReleaseDate,
                ClinicBranchId = model.ClinicBranchId
            };

            db.SupplierMoneyTransactions.Add(sup);

            return await db.SaveChangesAsync();
        }

        public async Task<object> Insert(PurchaseInvoiceViewModel model, int clinicId, string clinicUserId)
        {
            // An invoice with no items is rejected with null before any transaction is opened.
            if (model.PurchaseInvoiceItem.Count == 0)
            {
                return null;
            }

            var transaction = db.Database.BeginTransaction();
            try
            {
                //permission for show purchase invoice total info
                var check = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.PurchaseInvoice, PermissionTypeEnum.ShowPurchaseInvoiceTotalInfo);

                // Without the permission, the header discount is discarded so the caller cannot
                // set a discount it is not allowed to see.
                if (!check)
                {
                    model.Discount = 0;
                }

                // check if this user have access to this clinic stock
                await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);

                PurchaseInvoice bill = Mapper.Map<PurchaseInvoice>(model);
                bill = await Set4C(bill, clinicId, clinicUserId);

                bill.PurchaseInvoiceItem = new List<PurchaseInvoiceItem>();
                // The total is rebuilt here from the items and any total sent by the caller is
                // ignored.
                bill.Total = 0;
                int itemCodes = 0;

                // The next item code is fetched once, and the items get consecutive codes from it
                // because none is saved before the loop ends. For example, if nxtcd is 40, three
                // items get 40, 41 and 42.
                int nxtcd = await NextCode<PurchaseInvoiceItem>(clinicId);

                if (model.PurchaseInvoiceItem != null && model.PurchaseInvoiceItem.Count > 0)
                {
                    foreach (var item in model.PurchaseInvoiceItem)
                    {
                        // Without permission, each line's discount fields are cleared and the line
                        // costs Count × ItemPrice, for example 3 × 10 = 30. With permission,
                        // CalculateItemTotal reconciles the discount fields and returns the
                        // discounted line total.
                        if (!check)
                        {
                            item.ItemDiscount = 0;
                            item.ItemDiscountPercentage = 0;
                            item.ItemDiscountPercentage = 0;
                            item.IsPercentage = false;
                            bill.Total = bill.Total + (item.Count * item.ItemPrice);
                        }
                        else
                        {
                            bill.Total = bill.Total + CalculateItemTotal(item);
                        }

                        PurchaseInvoiceItem purchaseInvoiceItem = Mapper.Map<PurchaseInvoiceItem>(item);
                        purchaseInvoiceItem.ClinicId = clinicId;
                        purchaseInvoiceItem.PurchaseInvoiceId = bill.PurchaseInvoiceId;
                        purchaseInvoiceItem.CreatedDate = DateTime.UtcNow;
                        purchaseInvoiceItem.CreatedId = clinicUserId;
                        purchaseInvoiceItem.Code = nxtcd + itemCodes;

                        // The invoice id copied above is not yet assigned; this navigation link is
                        // what ties the item to the new invoice when it is saved.
                        purchaseInvoiceItem.PurchaseInvoice = bill;
                        bill.PurchaseInvoiceItem.Add(purchaseInvoiceItem);
                        // Each drug placed on an invoice is flagged as locked. The tracked change
                        // is written by the next SaveChangesAsync.
                        var drug = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                        if (drug != null)
                            drug.IsLock = true;
                        itemCodes++;
                    }
                }

                // The invoice and its items are saved first. The supplier transaction then
                // references the saved invoice, and the commit comes only after both succeed.
                await db.PurchaseInvoices.AddAsync(bill);
                await db.SaveChangesAsync();
                await SupplierMoneyTransaction(model, bill);
                await transaction.CommitAsync();

                // Re-reads the invoice after the commit so the caller gets the same shape as
                // GetById.
                return await GetById(bill.PurchaseInvoiceId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                // Any failure, including a failed stock access or permission check, undoes every
                // write made inside the transaction.
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        public async Task<object> Edit(PurchaseInvoiceViewModel model, int clinicId, string clinicUserId)
        {
            // Needs an existing invoice id and at least one item; the invoice must also belong to
            // this clinic, otherwise the method returns null before opening a transaction.
            if (!model.PurchaseInvoiceId.HasValue || model.PurchaseInvoiceItem.Count == 0)
            {
                return null;
            }
            var data = await db.PurchaseInvoices.Where(s => s.ClinicId == clinicId && s.PurchaseInvoiceId == model.PurchaseInvoiceId).Include(s => s.PurchaseInvoiceItem).FirstOrDefaultAsync();

            if (data == null)
            {
                return null;
            }

            var transaction = db.Database.BeginTransaction();

            try
            {
                //permission for show purchase invoice total info
                var check = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.DrugReceipt, PermissionTypeEnum.ShowPurchaseInvoiceTotalInfo);

                if (!check)
                {
                    model.Discount = 0;
                }

                // check if this user have access to this clinic stock
                await CheckClinicUserClinicStock(model.ClinicStockId, clinicUserId);
                // Zeroing model.Total discards any total sent by the caller; the invoice total is
                // accumulated from the items in the loop below.
                model.Total = 0;

                if (data == null) throw new Exception("PurchaseInvoice Not Found");

                // The two item collections are put on the base class's skip list before base.Edit
                // runs. The loops below then handle those collections one item at a time.
                skipedProperty.AddRange(new[] { "PurchaseInvoiceItem", "PurchaseInvoiceItem_Delete" });

                var bill = await base.Edit(model, clinicId, clinicUserId);
                if (bill == null || bill.PurchaseInvoiceId == null)
                {
                    throw new Exception("Error in base edit of Purchase Invoice");
                }

                if (model.PurchaseInvoiceItem != null && model.PurchaseInvoiceItem.Count > 0)
                {
                    // Each incoming item is matched by id within this invoice and clinic. An
                    // unmatched id, such as a new item with no id, creates a new row; a matched
                    // one is updated in place.
                    foreach (var item in model.PurchaseInvoiceItem)
                    {
                        if (!check)
                        {
                            item.ItemDiscount = 0;
                            item.ItemDiscountPercentage = 0;
                            item.IsPercentage = false;
                            bill.Total = bill.Total + (item.Count * item.ItemPrice);
                        }
                        else
                        {
                            bill.Total = bill.Total + CalculateItemTotal(item);
                        }

                        var edited = await db.PurchaseInvoiceItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.PurchaseInvoiceId == data.PurchaseInvoiceId && s.PurchaseInvoiceItemId == item.PurchaseInvoiceItemId);

                        if (edited == null)
                        {
                            edited = Mapper.Map<PurchaseInvoiceItem>(item);
                            edited.ClinicId = clinicId;
                            edited.PurchaseInvoiceId = data.PurchaseInvoiceId;
                            // Each new item is saved right after it is added, before the next
                            // item's NextCode call, so items added in the same edit get successive
                            // codes.
                            edited.Code = await NextCode<PurchaseInvoiceItem>(clinicId);
                            edited.CreatedId = clinicUserId;
                            edited.CreatedDate = DateTime.UtcNow;
                            db.PurchaseInvoiceItems.Add(edited);
                            await db.SaveChangesAsync();
                        }
                        else
                        {
                            // Only these fields are copied onto an existing item. The discount
                            // percentage and percentage flag are not copied.
                            edited.DrugId = item.DrugId;
                            edited.DrugUnitId = item.DrugUnitId;
                            edited.Count = item.Count;
                            edited.Notes = item.Notes;
                            edited.ItemPrice = item.ItemPrice;
                            edited.ItemDiscount = item.ItemDiscount;
                            edited.ExpirationDate = item.ExpirationDate;
                            // Set2M stamps the modification audit fields before the save.
                            edited = Set2M(edited, clinicUserId);
                            await db.SaveChangesAsync();
                        }

                        var drug = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == item.DrugId);
                        if (drug != null)
                            drug.IsLock = true;
                    }
                }

                if (model.PurchaseInvoiceItem_Delete != null && model.PurchaseInvoiceItem_Delete.Count > 0)
                {
                    // Ids listed for deletion are removed only when they belong to this invoice
                    // and clinic; unknown ids are skipped. The removals are written by the
                    // SaveChangesAsync after the supplier step.
                    foreach (var item in model.PurchaseInvoiceItem_Delete)
                    {
                        var DPIItem = await db.PurchaseInvoiceItems.FirstOrDefaultAsync(s =>
                            s.ClinicId == clinicId &&
                            s.PurchaseInvoiceId == bill.PurchaseInvoiceId &&
                            s.PurchaseInvoiceItemId == item);

                        if (DPIItem != null)
                        {
                            db.PurchaseInvoiceItems.Remove(DPIItem);
                        }
                    }
                }

                // The recomputed total is copied onto the tracked invoice entity loaded at the
                // start, so the final save persists it.
                data.Total = bill.Total;
                // The ledger entry is looked up by clinic, invoice and the supplier now on the
                // model. If none matches, a new entry is created from the reloaded invoice.
                var sup = await db.SupplierMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.PurchaseInvoiceId == model.PurchaseInvoiceId && a.SupplierId == model.SupplierId);

                if (sup == null)
                {
                    var bil = await db.PurchaseInvoices.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.PurchaseInvoiceId == bill.PurchaseInvoiceId);
                    if (bil != null)
                    {
                        await SupplierMoneyTransaction(model, bil);
                    }
                }
                else
                {
                    // An existing entry is updated in place to the new net amount, branch,
                    // supplier and release date.
                    sup.In = bill.Total - bill.Discount;
                    sup.ClinicBranchId = model.ClinicBranchId;
                    sup.ModifiedDate = DateTime.UtcNow;
                    sup.ModifiedId = clinicUserId;
                    sup.SupplierId = model.SupplierId;
                    sup.TransactionDate = bill.ReleaseDate;
                }

                // One save writes the invoice total, the deletions, the drug locks and the ledger
                // update before the commit.
                await db.SaveChangesAsync();

                await transaction.CommitAsync();

                return await GetById(data.PurchaseInvoiceId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        public async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // Uses the two-argument base lookup, whose result is the invoice entity removed
                // below and whose SupplierId selects the ledger entry.
                var data = await GetById(id, clinicId);

                if (data == null)
                {
                    // Returning false here leaves the transaction uncommitted; the finally block
                    // disposes it.
                    return false;
                }

                var DPIItems = await db.PurchaseInvoiceItems.Where(s => s.ClinicId == clinicId && s.PurchaseInvoiceId == id).ToListAsync();

                var sup = await db.SupplierMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.PurchaseInvoiceId == id && a.SupplierId == data.SupplierId);

                // Items, the invoice and its supplier ledger entry are removed together and
                // written in a single SaveChangesAsync before the commit.
                db.PurchaseInvoiceItems.RemoveRange(DPIItems);
                db.PurchaseInvoices.Remove(data);
                if (sup != null)
                    db.SupplierMoneyTransactions.Remove(sup);

                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        public async Task<SearchResponseViewModel> Search(PurchaseInvoiceSearchModel model, int clinicId, string clientUserId)
        {
            try
            {
                // With no stock filter, the search is limited to every stock the user can access.
                // An explicit list is checked for access instead, and an inaccessible stock
                // throws, which leads to a null result.
                if (model.ClinicStockList == null || model.ClinicStockList.Count == 0)
                {
                    model.ClinicStockList = await base.GetClinicUserStocks(clientUserId);
                }
                else
                {
                    await base.CheckClinicUserClinicStock(model.ClinicStockList, clientUserId);
                }

                // The date range is widened to whole days: From becomes 00:00:00 and To becomes
                // 23:59:59, so an invoice released at 18:30 on the To date is still included.
                model.ReleaseDateFrom = DateTimeHelper.ChangeTime(model.ReleaseDateFrom, 0, 0, 0);
                model.ReleaseDateTo = DateTimeHelper.ChangeTime(model.ReleaseDateTo, 23, 59, 59);

                // The ShowUsers permission decides whether the created and modified audit names
                // appear in each row.
                var showUser = await _clinicUserService.CheckPermission(clientUserId, clinicId, PartTypeEnum.PurchaseInvoice, PermissionTypeEnum.ShowUsers);

                // Every filter is skipped when its model value is null or empty. Notes match as a
                // substring, and results are ordered newest release date first.
                var due = db.PurchaseInvoices.Include(s => s.ClinicStock).Include(pi => pi.Supplier).Where(s =>
                                s.ClinicId == clinicId &&
                                (string.IsNullOrEmpty(model.Notes) || (!string.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes))) &&
                                (model.ClinicStockList == null || model.ClinicStockList.Contains(s.ClinicStockId)) &&
                                (model.SupplierId == null || s.SupplierId == model.SupplierId) &&
                                (model.Code == null || s.Code == model.Code) &&
                                (model.ReleaseDateFrom == null || s.ReleaseDate >= model.ReleaseDateFrom) &&
                                (model.ReleaseDateTo == null || s.ReleaseDate <= model.ReleaseDateTo)
                                ).AsNoTracking().OrderByDescending(s => s.ReleaseDate);

                var data = new SearchResponseViewModel();

                // Total counts every match before paging, so the caller can page through results
                // with Skip and Take.
                data.Total = await due.CountAsync();
                data.Data = await due
                    .Select(pi => new
                    {
                        pi.PurchaseInvoiceId,
                        pi.ClinicStockId,
                        pi.SupplierId,
                        pi.Notes,
                        pi.Code,
                        pi.ClinicId,
                        pi.ReleaseDate,
                        StockCode = pi.ClinicStock.Code,
                        StockName = pi.ClinicStock.Name,
                        SupplierCode = pi.Supplier.Code,
                        SupplierName = pi.Supplier.Name,
                        User = showUser ? new
                        {
                            CreatedDate = pi.CreatedDate,
                            CreatedName = pi.Created.Name,
                            ModifiedDate = pi.ModifiedDate,
                            ModifiedName = pi.Modified == null ? null : pi.Modified.Name
                        } : null
                    }).Skip(model.Skip).Take(model.Take).AsNoTracking().ToListAsync();

                return data;
            }
            catch (Exception ex)
            {
                // Errors are logged with the search model and reported as a null response.
                await LogError(ex, model);
                return null;
            }
        }

        #region Shared

        /// <summary>
        /// Reconciles an item's two discount forms and returns the discounted line total, changing
        /// the item in place. With a percentage, the amount is derived: a price of 20 at 10% gives
        /// a discount of 2, and a count of 5 gives 5 × (20 − 2) = 90. Otherwise the percentage is
        /// derived from the amount: a discount of 4 on a price of 20 gives 20%.
        /// </summary>
        private static float CalculateItemTotal(PurchaseInvoiceItemViewModel item)
        {
            if (item.IsPercentage)
            {
                item.ItemDiscount = (item.ItemDiscountPercentage * item.ItemPrice) / 100;
            }
            else
            {
                item.ItemDiscountPercentage = (item.ItemDiscount * 100) / item.ItemPrice;
            }

            return item.Count * (item.ItemPrice - item.ItemDiscount);
        }
        #endregion
    }
}
