/*
 * Records returns of goods against purchase invoices for a clinic, and keeps each returned
 * invoice, its item lines and one matching supplier money transaction in step. Insert, Edit and
 * Delete each open a database transaction on the shared context. They run the date-window and
 * quantity checks, write the invoice and items, then create, update or remove the supplier money
 * row before committing. After a successful Insert or Edit, GetById reloads the saved invoice as
 * an anonymous projection, together with the other returns on the same purchase invoice. Most
 * public methods catch failures, log them and return null or false; GetAll always throws, and the
 * lookup at the start of Edit throws before its try block.
 */
using ClinicModel.StockTransactionSection.Invoice;
using ClinicService.StockTransactionSection.Helper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Chronicle.Services;
using AutoMapper;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Invoice;
using HealthyPlusModel.SupplierSection;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;

namespace ClinicService.StockTransactionSection.Invoice
{
    /// <summary>
    /// Extends the generic base service for the entity and view-model pair. The db, Mapper,
    /// NextCode, Set4C, ClinicConfig, LogError and skipedProperty members used here come from that
    /// base.
    /// </summary>
    public class ReturnedPurchaseInvoiceService: BaseBusinessService<ReturnedPurchaseInvoice, ReturnedPurchaseInvoiceViewModel>, IReturnedPurchaseInvoiceService
    {
        /// <summary>
        /// Shapes each purchase invoice item for the read projections in GetById and
        /// CheckReturnedPurchaseInvoice, so both return items in the same form.
        /// </summary>
        private readonly IPurchaseInvoiceHelper purchaseInvoiceHelper;

        public ReturnedPurchaseInvoiceService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IPurchaseInvoiceHelper purchaseInvoiceHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            this.purchaseInvoiceHelper = purchaseInvoiceHelper;
        }

        /// <summary>
        /// Blocks the base listing: any call throws, so callers must use Search, which is paged and
        /// filtered by clinic, or GetById instead.
        /// </summary>
        public override Task<List<ReturnedPurchaseInvoiceViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        /// <summary>
        /// Creates a returned invoice with all its items in one transaction. Returns the GetById
        /// projection on success. Returns null both when the item list is empty and when any
        /// validation or save fails, so a null result alone does not tell the caller which
        /// happened.
        /// </summary>
        public async Task<object> Insert(ReturnedPurchaseInvoiceViewModel model, int clinicId, string clinicUserId)
        {
            if (model.ReturnedPurchaseInvoiceItem.Count == 0)
            {
                return null;
            }

            // A rollback undoes the invoice, items and supplier money row together, so a failure
            // in SupplierMoneyTransaction leaves no invoice saved without its money row.
            using var transaction = db.Database.BeginTransaction();
            try
            {
                // Checks the invoice-level rules before anything is mapped: the purchase invoice
                // exists in this clinic, and the return date and allowed-days window hold. A
                // failure throws into the catch below.
                await ReturnedPurchaseInvoiceValidation(model, clinicId);
                var bill = Mapper.Map<ReturnedPurchaseInvoice>(model);
                bill = await Set4C(bill, clinicId, clinicUserId);
                // Replaces whatever items the mapper produced, so only the items built and
                // validated in the loop are saved.
                bill.ReturnedPurchaseInvoiceItem = new List<ReturnedPurchaseInvoiceItem>();
                var i = 0;
                // Item codes are consecutive from one base value: if NextCode returns 40 and three
                // items are sent, they get codes 40, 41 and 42.
                var nextCode = await NextCode<ReturnedPurchaseInvoiceItem>(clinicId);
                foreach (var item in model.ReturnedPurchaseInvoiceItem)
                {
                    // Each line must belong to the chosen purchase invoice and must not exceed the
                    // quantity still returnable. The first failing line aborts the whole insert.
                    await PurchaseInvoiceItemOwnershipValidation(item.PurchaseInvoiceItemId, model);
                    await ReturnedPurchaseInvoiceItemValidation(item.Count, item.PurchaseInvoiceItemId, model.ReturnedPurchaseInvoiceId);
                    var billItem = Mapper.Map<ReturnedPurchaseInvoiceItem>(item);
                    billItem.ClinicId = clinicId;
                    billItem.ReturnedPurchaseInvoiceId = bill.ReturnedPurchaseInvoiceId;
                    billItem.CreatedDate = DateTime.UtcNow;
                    billItem.CreatedId = clinicUserId;
                    billItem.Code = nextCode + i;
                    // Linking the navigation property ties the item to the new invoice, so EF Core
                    // fills in the invoice key when the single save inserts both.
                    billItem.ReturnedPurchaseInvoice = bill;
                    bill.ReturnedPurchaseInvoiceItem.Add(billItem);
                    i++;
                }

                // Total is the sum of count times price over the submitted items; for example, 2 ×
                // 10 and 1.5 × 4 give 26.
                bill.Total = model.ReturnedPurchaseInvoiceItem.Select(item => { return (item.Count * item.ItemPrice); }).Sum();

                await db.ReturnedPurchaseInvoices.AddAsync(bill);
                // Saves before creating the money row, because SupplierMoneyTransaction looks up
                // the purchase invoice and copies the invoice's saved fields and id.
                await db.SaveChangesAsync();
                await SupplierMoneyTransaction(bill);
                await transaction.CommitAsync();
                // Reads back only after the commit. GetById catches its own errors, so a committed
                // insert can still return null if that read fails.
                var result = await GetById(bill.ReturnedPurchaseInvoiceId, clinicId, clinicUserId);
                return result;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Updates an existing returned invoice in three steps: header fields through the base
        /// Edit, item lines by upsert plus an explicit delete list, then the total and its supplier
        /// money row. Returns the GetById projection, or null on invalid input or any failure
        /// inside the transaction.
        /// </summary>
        public async Task<object> Edit(ReturnedPurchaseInvoiceViewModel model, int clinicId, string clinicUserId)
        {
            if (model.ReturnedPurchaseInvoiceId == null || model.ReturnedPurchaseInvoiceItem == null || model.ReturnedPurchaseInvoiceItem.Count == 0)
            {
                return null;
            }

            // Loaded outside the try block, so a missing invoice throws to the caller instead of
            // returning null. This tracked entity is the one whose Total is updated further down.
            var data = await db.ReturnedPurchaseInvoices
                .Where(s => s.ClinicId == clinicId && s.ReturnedPurchaseInvoiceId == model.ReturnedPurchaseInvoiceId)
                .Include(s => s.PurchaseInvoice)
                .Include(s => s.ReturnedPurchaseInvoiceItem).ThenInclude(v => v.PurchaseInvoiceItem)
                .FirstOrDefaultAsync() ?? throw new Exception("Returned Purchase Invoice Not Found");


            using var transaction = db.Database.BeginTransaction();
            try
            {
                await ReturnedPurchaseInvoiceValidation(model, clinicId);
                // Names the two item collections for the base Edit through skipedProperty. The
                // items are reconciled by the loop and the delete list below instead.
                skipedProperty.AddRange(new[] { "ReturnedPurchaseInvoiceItem", "ReturnedPurchaseInvoiceItem_Delete" });
                var bill = await base.Edit(model, clinicId, clinicUserId);

                if (bill == null || bill.ReturnedPurchaseInvoiceId == null)
                {
                    throw new Exception("Base Edit Failed Returned Purchase Invoice");
                }

                foreach (var item in model.ReturnedPurchaseInvoiceItem)
                {
                    await PurchaseInvoiceItemOwnershipValidation(item.PurchaseInvoiceItemId, model);
                    // Passing this invoice's id leaves its own current lines out of the
                    // already-returned sum. Editing a line from 3 to 4 is therefore checked
                    // against the purchased count minus returns on other invoices only.
                    await ReturnedPurchaseInvoiceItemValidation(item.Count, item.PurchaseInvoiceItemId, model.ReturnedPurchaseInvoiceId);
                    // Matches on item id within this clinic and this invoice. An id that is
                    // absent, or that belongs to another invoice, falls through to the insert
                    // branch and creates a new line.
                    var returnedItem = await db.ReturnedPurchaseInvoiceItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                        s.ReturnedPurchaseInvoiceId == data.ReturnedPurchaseInvoiceId && s.ReturnedPurchaseInvoiceItemId == item.ReturnedPurchaseInvoiceItemId);

                    if (returnedItem == null)
                    {
                        returnedItem = Mapper.Map<ReturnedPurchaseInvoiceItem>(item);
                        returnedItem.ReturnedPurchaseInvoiceId = data.ReturnedPurchaseInvoiceId;
                        returnedItem = await Set4C(returnedItem, clinicId, clinicUserId);
                        await db.ReturnedPurchaseInvoiceItems.AddAsync(returnedItem);
                        await db.SaveChangesAsync();

                    }
                    else
                    {
                        // Only Count, Notes and ItemPrice change on an existing line; its purchase
                        // invoice item link is kept as stored.
                        returnedItem.Count = item.Count;
                        returnedItem.Notes = item.Notes;
                        returnedItem.ItemPrice = item.ItemPrice;
                        returnedItem = returnedItem.Set2M(clinicUserId);
                        await db.SaveChangesAsync();
                    }
                }

                // Lines whose ids are listed here are removed, and ids not found for this invoice
                // are skipped silently. Lines that are neither sent nor listed stay in the
                // database.
                if (model.ReturnedPurchaseInvoiceItem_Delete != null && model.ReturnedPurchaseInvoiceItem_Delete.Count > 0)
                {
                    foreach (var item in model.ReturnedPurchaseInvoiceItem_Delete)
                    {
                        var returnedItem = await db.ReturnedPurchaseInvoiceItems.FirstOrDefaultAsync(s => s.ClinicId == clinicId &&
                            s.ReturnedPurchaseInvoiceId == data.ReturnedPurchaseInvoiceId && s.ReturnedPurchaseInvoiceItemId == item);

                        if (returnedItem != null)
                        {
                            db.ReturnedPurchaseInvoiceItems.Remove(returnedItem);
                        }
                    }
                }

                // Recomputed only from the submitted lines; for example, 2 × 10 and 1 × 5 give 25.
                // The value is then copied to the tracked entity loaded at the start, so the next
                // save writes it.
                bill.Total = model.ReturnedPurchaseInvoiceItem.Select(item => { return (item.Count * item.ItemPrice); }).Sum();
                data.Total = bill.Total;
                await db.SaveChangesAsync();
                // An invoice without a money row gets one created from the tracked entity.
                // Otherwise the existing row takes the new total as Out and the new release date
                // as its transaction date.
                var supplierMoneyTransaction = await db.SupplierMoneyTransactions.FirstOrDefaultAsync(a => a.ClinicId == clinicId && a.ReturnedPurchaseInvoiceId == model.ReturnedPurchaseInvoiceId);

                if (supplierMoneyTransaction == null)
                {
                    await SupplierMoneyTransaction(data);
                }
                else
                {
                    supplierMoneyTransaction.Out = bill.Total;
                    supplierMoneyTransaction.ModifiedDate = DateTime.UtcNow;
                    supplierMoneyTransaction.ModifiedId = clinicUserId;
                    supplierMoneyTransaction.TransactionDate = bill.ReleaseDate;
                }

                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                var result = await GetById(data.ReturnedPurchaseInvoiceId, clinicId, clinicUserId);
                return result;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Deletes the returned invoice, its items and its supplier money row in one transaction.
        /// Logs and returns false when the invoice is not in this clinic or any step fails.
        /// </summary>
        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            using var transaction = db.Database.BeginTransaction();
            try
            {
                var data = await db.ReturnedPurchaseInvoices
                    .Where(s => s.ClinicId == clinicId && s.ReturnedPurchaseInvoiceId == id)
                    .Include(s => s.PurchaseInvoice)
                    .Include(s => s.ReturnedPurchaseInvoiceItem).ThenInclude(v => v.PurchaseInvoiceItem)
                    .FirstOrDefaultAsync() ?? throw new Exception("Returned Purchase Invoice Not Found");

                // The money row is optional here; an invoice without one is still deleted.
                var supplierMoneyTransaction = await db.SupplierMoneyTransactions.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.ReturnedPurchaseInvoiceId == id);

                if (supplierMoneyTransaction != null)
                {
                    db.SupplierMoneyTransactions.Remove(supplierMoneyTransaction);
                }

                db.ReturnedPurchaseInvoiceItems.RemoveRange(data.ReturnedPurchaseInvoiceItem);
                db.ReturnedPurchaseInvoices.Remove(data);
                // One save inside the transaction applies all three removals together.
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
        }

        /// <summary>
        /// Returns an object with two parts. Under returned is the requested invoice with its
        /// purchase invoice, supplier and item lines; under data are the other returned invoices
        /// against the same purchase invoice. Returns null when the invoice is not in this clinic
        /// or the query fails.
        /// </summary>
        public async Task<object> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                // Both the purchase invoice's full item list and this return's own lines pass
                // through the helper's item projection, so they come back in the same shape.
                var returned = await db.ReturnedPurchaseInvoices.Where(s => s.ClinicId == clinicId && s.ReturnedPurchaseInvoiceId == id)
                     .Include(s => s.PurchaseInvoice).ThenInclude(v => v.Supplier)
                     .Include(s => s.PurchaseInvoice).ThenInclude(v => v.PurchaseInvoiceItem).ThenInclude(v => v.Drug)
                     .Include(s => s.PurchaseInvoice).ThenInclude(v => v.PurchaseInvoiceItem).ThenInclude(v => v.DrugUnit).ThenInclude(v => v.Unit)
                     .Include(s => s.ReturnedPurchaseInvoiceItem).ThenInclude(v => v.PurchaseInvoiceItem).ThenInclude(v => v.Drug)
                     .Include(s => s.PurchaseInvoice).ThenInclude(v => v.PurchaseInvoiceItem).ThenInclude(v => v.ReturnedPurchaseInvoiceItem)
                     .Select(s => new
                     {
                         s.ReturnedPurchaseInvoiceId,
                         s.Code,
                         s.PurchaseInvoiceId,
                         s.ReleaseDate,
                         s.Notes,
                         s.Total,
                         PurchaseInvoice = new
                         {
                             s.PurchaseInvoiceId,
                             s.PurchaseInvoice.Code,
                             s.PurchaseInvoice.ReleaseDate,
                             s.PurchaseInvoice.Notes,
                             s.PurchaseInvoice.Total,
                             Supplier = s.PurchaseInvoice.Supplier.Name,
                             s.PurchaseInvoice.Supplier.SupplierId,
                             PurchaseInvoiceItem = s.PurchaseInvoice.PurchaseInvoiceItem.Select(m => purchaseInvoiceHelper.SelectPurchaseInvoiceItem(m))
                         },
                         ReturnedPurchaseInvoiceItem = s.ReturnedPurchaseInvoiceItem.Select(m => new
                         {
                             m.ReturnedPurchaseInvoiceItemId,
                             m.Code,
                             m.PurchaseInvoiceItemId,
                             m.Count,
                             m.ItemPrice,
                             m.Notes,
                             PurchaseInvoiceItem = purchaseInvoiceHelper.SelectPurchaseInvoiceItem(m.PurchaseInvoiceItem)
                         })
                     })
                     .FirstOrDefaultAsync();

                if (returned == null)
                {
                    return null;
                }

                // Excludes the requested id, so data lists only the sibling returns. It is empty
                // when this is the only return on the purchase invoice.
                var data = await db.ReturnedPurchaseInvoices.Include(s => s.PurchaseInvoice)
                    .Where(s => s.PurchaseInvoice.PurchaseInvoiceId == returned.PurchaseInvoiceId && s.ClinicId == clinicId &&
                    s.ReturnedPurchaseInvoiceId != id)
                    .Select(s => new
                    {
                        s.ReturnedPurchaseInvoiceId,
                        s.Code,
                        s.PurchaseInvoiceId,
                        s.ReleaseDate,
                        s.Notes,
                        s.Total
                    }).ToListAsync();

                var result = new
                {
                    returned,
                    data
                };
                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }

        /// <summary>
        /// Looks up a purchase invoice by its code within one clinic branch. If it is still inside
        /// the return window, returns it with the returns already recorded against it. Any failure,
        /// including an expired window or a missing setting, is logged and yields null.
        /// </summary>
        public async Task<object> CheckReturnedPurchaseInvoice(int purchaseInvoiceCode, int clinicBranchId, int clinicId, string clinicUserId)
        {
            try
            {
                var purchaseInvoice = await db.PurchaseInvoices.Include(s => s.Supplier)
                     .Include(s => s.PurchaseInvoiceItem).ThenInclude(v => v.Drug).ThenInclude(v => v.DrugUnit).ThenInclude(v => v.Unit)
                     .Include(s => s.PurchaseInvoiceItem).ThenInclude(v => v.DrugUnit).ThenInclude(v => v.Unit)
                     .Include(s => s.PurchaseInvoiceItem).ThenInclude(v => v.ReturnedPurchaseInvoiceItem)
                     .Where(s => s.Code == purchaseInvoiceCode && s.ClinicId == clinicId && s.ClinicBranchId == clinicBranchId)
                     .Select(s => new
                     {
                         s.PurchaseInvoiceId,
                         s.Code,
                         s.ReleaseDate,
                         s.Notes,
                         s.Total,
                         Supplier = s.Supplier.Name,
                         PurchaseInvoiceItem = s.PurchaseInvoiceItem.Select(m => purchaseInvoiceHelper.SelectPurchaseInvoiceItem(m))
                     })
                     .FirstOrDefaultAsync();
                if (purchaseInvoice == null)
                {
                    throw new Exception("PurchaseInvoice Not Found");
                }

                // The allowed-days value comes from the clinic's stock transaction config. With no
                // value set the check cannot run, so it throws.
                var stockTransactionConfig = await ClinicConfig<StockTransactionConfig>(clinicId, ClinicConfigTypeEnum.StockTransaction);
                if (!stockTransactionConfig.DaysAllowedReturns.HasValue)
                {
                    throw new Exception("Number of days allowed for returns is not set");
                }

                // The window ends the allowed number of days after the release time and is
                // compared with the UTC clock. An invoice released at 10:00 with 7 days allowed
                // can be returned until 10:00 seven days later.
                var date = purchaseInvoice.ReleaseDate.AddDays(stockTransactionConfig.DaysAllowedReturns.Value);
                if (DateTime.UtcNow > date)
                {
                    throw new Exception("Number of days allowed for returns is finished");
                }

                // Lists every returned invoice in the clinic whose purchase invoice has this code.
                var returned = await db.ReturnedPurchaseInvoices.Include(s => s.PurchaseInvoice)
                    .Where(s => s.PurchaseInvoice.Code == purchaseInvoiceCode && s.ClinicId == clinicId)
                    .Select(s => new
                    {
                        s.ReturnedPurchaseInvoiceId,
                        s.Code,
                        s.PurchaseInvoiceId,
                        s.ReleaseDate,
                        s.Notes,
                        s.Total
                    }).ToListAsync();

                var result = new
                {
                    returned,
                    purchaseInvoice
                };
                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, purchaseInvoiceCode);
                return null;
            }
        }

        /// <summary>
        /// Returns one page of returned invoices plus the total match count, highest code first.
        /// Each row carries its purchase invoice and supplier summary. Returns null on failure.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(ReturnedPurchaseInvoiceSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Widens the range to whole days: a DateTo on a given day becomes 23:59:59, so
                // invoices later that day are included.
                model.DateFrom = model.DateFrom.ChangeTime(0, 0, 0, 0);
                model.DateTo = model.DateTo.ChangeTime(23, 59, 59, 0);
                // Notes must match exactly once spaces are removed and case is ignored, so
                // "Damaged Box" finds "damagedbox" but not "damaged box 2". Each other filter
                // applies only when its value is set.
                var operation = db.ReturnedPurchaseInvoices.Include(s => s.PurchaseInvoice).ThenInclude(s => s.Supplier)
                    .Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(model.Notes) || s.Notes.Replace(" ", "").ToLower() == model.Notes.Replace(" ", "").ToLower())
                    && (model.SupplierId == null || s.PurchaseInvoice.SupplierId == model.SupplierId) && (model.Code == null || s.Code == model.Code) &&
                    (model.DateFrom == null || s.ReleaseDate >= model.DateFrom) && (model.DateTo == null || s.ReleaseDate <= model.DateTo))
                    .AsNoTracking().OrderByDescending(s => s.Code);

                var result = new SearchResponseViewModel();
                // Counted before Skip and Take, so Total is the full match count for paging.
                result.Total = await operation.CountAsync();

                result.Data = await operation
                        .Select(s => new
                        {
                            s.ReturnedPurchaseInvoiceId,
                            s.Notes,
                            s.Code,
                            s.ReleaseDate,
                            s.Total,
                            PurchaseInvoice = new
                            {
                                s.PurchaseInvoiceId,
                                s.PurchaseInvoice.Code,
                                s.PurchaseInvoice.ReleaseDate,
                                s.PurchaseInvoice.SupplierId,
                                SupplierCode = s.PurchaseInvoice.Supplier.Code,
                                SupplierName = s.PurchaseInvoice.Supplier.Name
                            }
                        }).Skip(model.Skip).Take(model.Take)
                        .ToListAsync();

                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Creates the supplier money row for a returned invoice, with In set to 0 and Out set to
        /// the invoice total. The supplier and branch come from the purchase invoice and the audit
        /// fields from the returned invoice. Returns the number of rows written by the save.
        /// </summary>
        private async Task<int> SupplierMoneyTransaction(ReturnedPurchaseInvoice model)
        {
            // Throws when the purchase invoice is not in the returned invoice's clinic. Inside
            // Insert or Edit, this rolls the whole transaction back.
            var purchaseInvoice = await db.PurchaseInvoices.FirstOrDefaultAsync(s => s.ClinicId == model.ClinicId && s.PurchaseInvoiceId == model.PurchaseInvoiceId) ?? throw new Exception("It is not possible ... purchase invoice not found");
            var supplierMoneyTransaction = new SupplierMoneyTransaction()
            {
                SupplierId = purchaseInvoice.SupplierId,
                In = 0,
                Out = model.Total,
                Code = await NextCode<SupplierMoneyTransaction>(model.ClinicId),
                ClinicId = model.ClinicId,
                CreatedDate = model.CreatedDate,
                CreatedId = model.CreatedId,
                ModifiedId = model.ModifiedId,
                ModifiedDate = model.ModifiedDate,
                TransactionDate = model.ReleaseDate,
                ClinicBranchId = purchaseInvoice.ClinicBranchId,
                ReturnedPurchaseInvoice = model,
                ReturnedPurchaseInvoiceId = model.ReturnedPurchaseInvoiceId
            };
            await db.SupplierMoneyTransactions.AddAsync(supplierMoneyTransaction);
            return await db.SaveChangesAsync();
        }

        /// <summary>
        /// Throws unless four conditions hold: the purchase invoice exists in this clinic, the
        /// allowed-days setting is present, the return date is not earlier than the purchase date,
        /// and the current UTC time is within the return window. Both date failures share one
        /// message.
        /// </summary>
        private async Task ReturnedPurchaseInvoiceValidation(ReturnedPurchaseInvoiceViewModel model, int clinicId)
        {
            var purchaseInvoice = await db.PurchaseInvoices.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.PurchaseInvoiceId == model.PurchaseInvoiceId) ?? throw new Exception("It is not possible ... purchase invoice not found");
            var stockTransactionConfig = await ClinicConfig<StockTransactionConfig>(clinicId, ClinicConfigTypeEnum.StockTransaction);

            if (!stockTransactionConfig.DaysAllowedReturns.HasValue)
            {
                throw new Exception("Number of days allowed for returns is not set");
            }

            DateTime date = purchaseInvoice.ReleaseDate.AddDays(stockTransactionConfig.DaysAllowedReturns.Value);
            if (purchaseInvoice.ReleaseDate > model.ReleaseDate || DateTime.UtcNow > date)
            {
                throw new Exception("Date of Returned Cannot be Smaller Than purchase invoice || Number of days allowed for returns is finished");
            }
        }

        /// <summary>
        /// Throws when the purchase invoice item does not belong to the purchase invoice named on
        /// the model, so a return cannot mix lines from different purchases.
        /// </summary>
        private async Task PurchaseInvoiceItemOwnershipValidation(int purchaseInvoiceItemId, ReturnedPurchaseInvoiceViewModel model)
        {
            if (!await db.PurchaseInvoiceItems.AnyAsync(s => s.PurchaseInvoiceItemId == purchaseInvoiceItemId && s.PurchaseInvoiceId == model.PurchaseInvoiceId))
            {
                throw new Exception("It is not possible to return an item that is not on the purchase invoice");
            }
        }

        /// <summary>
        /// Throws unless the count fits within what is still returnable for the purchase invoice
        /// item. That amount is its purchased count minus the counts already returned on other
        /// returned invoices.
        /// </summary>
        private async Task ReturnedPurchaseInvoiceItemValidation(float count, int purchaseInvoiceItemId, int? returnedPurchaseInvoiceId)
        {
            var billItem = await db.PurchaseInvoiceItems.Where(s => s.PurchaseInvoiceItemId == purchaseInvoiceItemId).ToListAsync();
            // When the id is null, as for a new invoice, every existing return of the item counts
            // against the limit.
            var itemReturn = await db.ReturnedPurchaseInvoiceItems.Where(s => s.PurchaseInvoiceItemId == purchaseInvoiceItemId && s.ReturnedPurchaseInvoiceId != returnedPurchaseInvoiceId).ToListAsync();

            // Example: 10 purchased and 3 returned elsewhere leave 7, so a count of 7 passes and
            // 7.5 throws. An unknown item id gives an empty list and also throws.
            if (billItem == null || billItem.Count == 0 || count > billItem.Sum(s => s.Count) - itemReturn.Sum(s => s.Count))
            {
                throw new Exception("It is not possible to return an item that is not on the purchase invoice");
            }
        }
    }
}
