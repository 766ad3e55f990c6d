/*
 * Derives stock figures on demand from the stored documents instead of from a running balance.
 * Movements turns every relevant document line into a signed Movement, and SmallQuantity sums
 * those in each drug's smallest unit through Factor. The public methods group and filter that list
 * for the actual-stock report, the transaction log, per-store balances, and the overdraft check
 * made before a line takes stock. Factor caches each drug-unit conversion in the factors
 * dictionary, so IDrugHelper is asked once per pair for the life of the instance. The paged
 * methods build the full list and page it in memory, so Total counts every row that survived the
 * filters.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.StockTransactionSection;
using ClinicService.DrugSection.Helper;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DrugSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.StockTransactionSection.Helper;

/// <summary>
/// Computes stock from the stored documents: purchases, receipts, sales returns and transfers in add
/// to a store; purchase returns, withdrawals, sales, transfers out and drugs used on treatment records
/// take from it.
/// A transfer leaves its source store unless rejected; a transfer between the clinic's stores
/// enters its target store at once, one from another clinic once that clinic's store accepts it.
/// </summary>
public class StockTransactionHelper : BaseService, IStockTransactionHelper
{
    private readonly IDrugHelper drugHelper;
    /// <summary>
    /// Keyed by drug and unit, filled by Factor and never cleared, so a conversion changed while
    /// this instance lives is not seen. The class is registered scoped, so the cache lasts one
    /// scope.
    /// </summary>
    private readonly Dictionary<(int DrugId, int DrugUnitId), float> factors = new();

    public StockTransactionHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService,
        IMapper mapper, IDrugHelper drugHelper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) :
        base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
        this.drugHelper = drugHelper;
    }

    /// <summary>One document line as it moves a store's stock; Sign is +1 in, -1 out.</summary>
    private sealed record Movement(StockTransactionLogTypeEnum Type, int DocumentCode, DateTime Date, int ClinicStockId,
        int DrugId, int DrugUnitId, float Count, DateTime? ExpirationDate, int Sign);

    /// <summary>
    /// Skip and Take are applied after the full list is built and sorted, so every page still reads
    /// and converts every movement of the selected stores.
    /// </summary>
    public async Task<SearchResponseViewModel> ActualStock(StockTransactionReportSearchModel model, int clinicId)
    {
        var all = await AllActualStock(model, clinicId);
        return new SearchResponseViewModel { Total = all.Count, Data = all.Skip(model.Skip).Take(model.Take).ToList() };
    }

    public async Task<List<StockTransactionActualViewModel>> AllActualStock(StockTransactionReportSearchModel model, int clinicId)
    {
        // Only DateTo is applied, because stock at a date needs every earlier movement; a DateFrom
        // filter would drop the opening stock.
        var movements = (await Movements(clinicId, model.ClinicStockList, model.DrugId))
            .Where(m => model.DateTo == null || m.Date <= model.DateTo).ToList();
        var drugs = await Drugs(movements);
        var result = new List<StockTransactionActualViewModel>();
        // Groups by drug and expiry across all selected stores together, so one row sums a batch
        // over every store. Lines without an expiry form their own null group.
        foreach (var group in movements.GroupBy(m => (m.DrugId, m.ExpirationDate)))
        {
            float quantity = await SmallQuantity(clinicId, group);
            // Batches that net to zero are dropped, while a negative total is kept and shown.
            // Example: 2 Box in at factor 10 and 3 Strip out at factor 1 give 2*10 - 3 = 17.
            if (quantity == 0) continue;
            var drug = drugs[group.Key.DrugId];
            result.Add(new StockTransactionActualViewModel
            {
                DrugId = drug.DrugId,
                DrugCode = drug.Code,
                DrugName = drug.Name,
                ExpirationDate = group.Key.ExpirationDate,
                Quantity = quantity,
                CountWithUnits = await CountWithUnits(clinicId, drug, quantity)
            });
        }
        // Sorted by name, then by expiry; a null expiry sorts before any date.
        return result.OrderBy(r => r.DrugName).ThenBy(r => r.ExpirationDate).ToList();
    }

    public async Task<SearchResponseViewModel> TransactionLog(StockTransactionReportSearchModel model, int clinicId)
    {
        var all = await AllTransactionLog(model, clinicId);
        return new SearchResponseViewModel { Total = all.Count, Data = all.Skip(model.Skip).Take(model.Take).ToList() };
    }

    public async Task<List<StockTransactionLogViewModel>> AllTransactionLog(StockTransactionReportSearchModel model, int clinicId)
    {
        // Unlike the stock report, both ends of the date range apply here, because the log lists
        // movements rather than summing them; the newest come first.
        var movements = (await Movements(clinicId, model.ClinicStockList, model.DrugId))
            .Where(m => (model.DateFrom == null || m.Date >= model.DateFrom) && (model.DateTo == null || m.Date <= model.DateTo))
            .OrderByDescending(m => m.Date).ToList();
        var drugs = await Drugs(movements);
        var stocks = await StockNames(movements);
        // Quantity is the line's count in its own unit and carries no sign, so the direction is
        // read from Type. UnitName is null when the drug no longer lists that unit.
        return movements.Select(m => new StockTransactionLogViewModel
        {
            Type = m.Type,
            DocumentCode = m.DocumentCode,
            TransactionDate = m.Date,
            ClinicStockId = m.ClinicStockId,
            StockName = stocks[m.ClinicStockId],
            DrugId = m.DrugId,
            DrugCode = drugs[m.DrugId].Code,
            DrugName = drugs[m.DrugId].Name,
            ExpirationDate = m.ExpirationDate,
            Quantity = m.Count,
            UnitName = drugs[m.DrugId].DrugUnit.FirstOrDefault(u => u.DrugUnitId == m.DrugUnitId)?.Unit.Name
        }).ToList();
    }

    public async Task<List<StocksBalanceViewModel>> StocksBalance(int clinicId, string clinicUserId, List<int>? clinicStockList = null)
    {
        // There is no date filter, so the balance includes every stored document whatever its
        // date.
        var movements = await Movements(clinicId, clinicStockList, null);
        var drugs = await Drugs(movements);
        var stocks = await StockNames(movements);
        var result = new List<StocksBalanceViewModel>();
        // Groups by store and drug but not by expiry, so all batches of a drug in one store are
        // summed into one row.
        foreach (var group in movements.GroupBy(m => (m.ClinicStockId, m.DrugId)))
        {
            float quantity = await SmallQuantity(clinicId, group);
            if (quantity == 0) continue;
            result.Add(new StocksBalanceViewModel
            {
                ClinicStockId = group.Key.ClinicStockId,
                StockName = stocks[group.Key.ClinicStockId],
                DrugId = group.Key.DrugId,
                DrugName = drugs[group.Key.DrugId].Name,
                Quantity = quantity
            });
        }
        return result.OrderBy(r => r.StockName).ThenBy(r => r.DrugName).ToList();
    }

    /// <summary>
    /// Throws when the store holds less of the item's drug (of its batch, when it has an expiry
    /// date) than the item takes. The line being corrected has already taken its count, so that
    /// count is available again.
    /// </summary>
    public async Task StopOverdraft<T1, T2>(T1 item, int clinicId, int clinicStockId, T2? correctionModel = null)
        where T1 : IStockItemInterface
        where T2 : class, IStockItemInterface
    {
        // When the item has no expiry date, every batch of the drug in that store counts; when it
        // has one, only the movements of that exact batch count.
        var batch = (await Movements(clinicId, new List<int> { clinicStockId }, item.DrugId))
            .Where(m => item.ExpirationDate == null || m.ExpirationDate == item.ExpirationDate);
        float available = await SmallQuantity(clinicId, batch);
        // The stored count of the line being edited is already among the movements, so it is added
        // back only when that line has the same drug and batch. Example: 6 are left after the old
        // line took 4, and the new line wants 8; available becomes 6 + 4 = 10, so the check
        // passes.
        if (correctionModel != null && correctionModel.DrugId == item.DrugId
            && (item.ExpirationDate == null || correctionModel.ExpirationDate == item.ExpirationDate))
        {
            available += correctionModel.Count * await Factor(clinicId, correctionModel.DrugId, correctionModel.DrugUnitId);
        }
        // Both sides are compared in the smallest unit, so a line entered in boxes is checked
        // against stock that was recorded in strips.
        float wanted = item.Count * await Factor(clinicId, item.DrugId, item.DrugUnitId);
        if (wanted > available)
        {
            throw new Exception($"Not enough stock of drug {item.DrugId} in store {clinicStockId}: {available} on hand, {wanted} wanted");
        }
    }

    /// <summary>
    /// Every stock movement of the clinic's stores (all of them when the list is null), of one
    /// drug when drugId is given.
    /// </summary>
    private async Task<List<Movement>> Movements(int clinicId, List<int>? stocks, int? drugId)
    {
        // Nine queries are awaited one after another, because a DbContext runs one operation at a
        // time. A null store list or a null drugId drops that condition from each query.
        var movements = new List<Movement>();
        movements.AddRange(await db.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.PurchaseInvoice.ClinicStockId)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.PurchaseBill, i.PurchaseInvoice.Code, i.PurchaseInvoice.ReleaseDate,
                i.PurchaseInvoice.ClinicStockId, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, 1)).ToListAsync());
        // A purchase return takes its store, drug, unit and expiry from the purchase line it
        // returns, and only its count from the return line itself.
        movements.AddRange(await db.ReturnedPurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.PurchaseInvoiceItem.PurchaseInvoice.ClinicStockId))
                && (drugId == null || i.PurchaseInvoiceItem.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.PurchaseReturnBill, i.ReturnedPurchaseInvoice.Code, i.ReturnedPurchaseInvoice.ReleaseDate,
                i.PurchaseInvoiceItem.PurchaseInvoice.ClinicStockId, i.PurchaseInvoiceItem.DrugId, i.PurchaseInvoiceItem.DrugUnitId, i.Count,
                i.PurchaseInvoiceItem.ExpirationDate, -1)).ToListAsync());
        movements.AddRange(await db.StockIncomingItems.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.StockIncoming.ClinicStockId)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.InputStock, i.StockIncoming.Code, i.StockIncoming.IncomingDate,
                i.StockIncoming.ClinicStockId, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, 1)).ToListAsync());
        movements.AddRange(await db.StockOutcomingItems.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.StockOutcoming.ClinicStockId)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.OutputStock, i.StockOutcoming.Code, i.StockOutcoming.OutcomingDate,
                i.StockOutcoming.ClinicStockId, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, -1)).ToListAsync());
        // A transfer out counts as soon as it is not Rejected. The transfer's Type chooses between
        // the log types for a move inside the clinic and a move to another clinic.
        movements.AddRange(await db.StockTransferItems.AsNoTracking()
            .Where(i => i.StockTransfer.ClinicId == clinicId && i.StockTransfer.Status != TransferStatusEnum.Rejected
                && (stocks == null || stocks.Contains(i.StockTransfer.FromClinicStockId)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(i.StockTransfer.Type == TransferTypeEnum.Transfer ? StockTransactionLogTypeEnum.TransferFromStock : StockTransactionLogTypeEnum.TransferToExternalStock,
                i.StockTransfer.Code, i.StockTransfer.TransferDate, i.StockTransfer.FromClinicStockId, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, -1)).ToListAsync());
        // A transfer inside the clinic enters its target store under the sending clinic's id. One
        // from another clinic enters only when this clinic is the target and the transfer is
        // Approved, so until approval the goods are in neither clinic's stock. The null check on
        // ToClinicStockId is what lets the Value reads below hold.
        movements.AddRange(await db.StockTransferItems.AsNoTracking()
            .Where(i => (i.StockTransfer.Type == TransferTypeEnum.Transfer ? i.StockTransfer.ClinicId == clinicId
                    : i.StockTransfer.ToClinicId == clinicId && i.StockTransfer.Status == TransferStatusEnum.Approved) && i.StockTransfer.ToClinicStockId != null
                && (stocks == null || stocks.Contains(i.StockTransfer.ToClinicStockId.Value)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(i.StockTransfer.Type == TransferTypeEnum.Transfer ? StockTransactionLogTypeEnum.TransferToStock : StockTransactionLogTypeEnum.TransferFromExternalStock,
                i.StockTransfer.Code, i.StockTransfer.TransferDate, i.StockTransfer.ToClinicStockId!.Value, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, 1)).ToListAsync());
        // Drugs used on a treatment record leave the store named on the drug line and are dated by
        // the record's OperationDate.
        movements.AddRange(await db.OperationRecordDrugs.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.ClinicStockId)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.Action, i.OperationRecord.Code, i.OperationRecord.OperationDate,
                i.ClinicStockId, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, -1)).ToListAsync());
        movements.AddRange(await db.SalesBillItems.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.SalesBill.ClinicStockId)) && (drugId == null || i.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.SalesBill, i.SalesBill.Code, i.SalesBill.ReleaseDate,
                i.SalesBill.ClinicStockId, i.DrugId, i.DrugUnitId, i.Count, i.ExpirationDate, -1)).ToListAsync());
        // Sales returns mirror purchase returns: store, drug, unit and expiry come from the sold
        // line, and the stock goes back in.
        movements.AddRange(await db.ReturnedSalesBillItems.AsNoTracking()
            .Where(i => i.ClinicId == clinicId && (stocks == null || stocks.Contains(i.SalesBillItem.SalesBill.ClinicStockId))
                && (drugId == null || i.SalesBillItem.DrugId == drugId))
            .Select(i => new Movement(StockTransactionLogTypeEnum.SalesReturnBill, i.ReturnedSalesBill.Code, i.ReturnedSalesBill.ReleaseDate,
                i.SalesBillItem.SalesBill.ClinicStockId, i.SalesBillItem.DrugId, i.SalesBillItem.DrugUnitId, i.Count,
                i.SalesBillItem.ExpirationDate, 1)).ToListAsync());
        return movements;
    }

    /// <summary>The signed sum of the movements in the drug's smallest unit.</summary>
    private async Task<float> SmallQuantity(int clinicId, IEnumerable<Movement> movements)
    {
        float quantity = 0;
        foreach (var m in movements)
        {
            // Each count is converted to the smallest unit and then signed; for example, an out
            // line of 3 Box at factor 10 adds -30.
            quantity += m.Sign * m.Count * await Factor(clinicId, m.DrugId, m.DrugUnitId);
        }
        return quantity;
    }

    private async Task<float> Factor(int clinicId, int drugId, int drugUnitId)
    {
        if (!factors.TryGetValue((drugId, drugUnitId), out var factor))
        {
            // The result is used as the multiplier from drugUnitId into the drug's smallest unit,
            // and it is stored whatever its value, zero included.
            factor = await drugHelper.ConvertToSmallUnit(clinicId, drugId, drugUnitId);
            factors[(drugId, drugUnitId)] = factor;
        }
        return factor;
    }

    /// <summary>The quantity spelled out in the drug's units, largest first, e.g. "2 Box 3 Strip".</summary>
    private async Task<string> CountWithUnits(int clinicId, Drug drug, float quantity)
    {
        var parts = new List<string>();
        float rest = quantity;
        // Units are taken in their Order, and this greedy split puts the largest unit first only
        // when Order lists larger factors first. Example: 17 with Box = 10 and Strip = 1 gives 1
        // Box with 7 left, then 7 Strip, so "1 Box 7 Strip".
        foreach (var unit in drug.DrugUnit.OrderBy(u => u.Order))
        {
            float factor = await Factor(clinicId, drug.DrugId, unit.DrugUnitId);
            // A zero factor would divide by zero and a negative one would flip the sign, so such a
            // unit is skipped.
            if (factor <= 0) continue;
            var count = (int)Math.Floor(rest / factor);
            if (count == 0) continue;
            parts.Add($"{count} {unit.Unit.Name}");
            rest -= count * factor;
        }
        // When no unit fits, for example 0.5 with a smallest factor of 1, the raw number is
        // returned.
        return parts.Count == 0 ? quantity.ToString() : string.Join(" ", parts);
    }

    private async Task<Dictionary<int, Drug>> Drugs(List<Movement> movements)
    {
        var ids = movements.Select(m => m.DrugId).Distinct().ToList();
        // Each drug is loaded with its units and their Unit, because CountWithUnits and the log's
        // unit name read them.
        return await db.Drugs.AsNoTracking().Include(d => d.DrugUnit).ThenInclude(u => u.Unit)
            .Where(d => ids.Contains(d.DrugId)).ToDictionaryAsync(d => d.DrugId);
    }

    private async Task<Dictionary<int, string>> StockNames(List<Movement> movements)
    {
        var ids = movements.Select(m => m.ClinicStockId).Distinct().ToList();
        // The callers index this dictionary by each movement's store id to get the store's name.
        return await db.Set<ClinicStock>().Where(s => ids.Contains(s.ClinicStockId))
            .ToDictionaryAsync(s => s.ClinicStockId, s => s.Name);
    }
}
