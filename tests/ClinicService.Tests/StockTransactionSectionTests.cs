/*
 * Integration tests drive the stock and sales services end to end. Each test seeds rows, resolves
 * a service by its interface, and calls it with the clinic and user ids. It then checks both the
 * returned object and the rows left in the database. Results typed as object are serialised to
 * JsonElement, so ids, codes and totals can be read by name and copied back onto the same view
 * model, which is how each Edit and Delete targets the row its Insert created. Stock is checked
 * through the balance report, which counts drug 1 in strips, so one box reads as 10, and workbook
 * and PDF exports are reopened with ClosedXML and PdfSharp and probed cell by cell or through the
 * page content.
 */
using System.Text.Json;
using ClinicModel.StockTransactionSection;
using ClinicModel.StockTransactionSection.Invoice;
using ClinicModel.StockTransactionSection.Sales;
using ClinicService.StockTransactionSection;
using ClinicService.StockTransactionSection.Invoice;
using ClinicService.StockTransactionSection.Sales;
using ClosedXML.Excel;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.StockTransactionSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.Lookup;
using HealthyPlusModel.StockTransactionSection;
using HealthyPlusModel.StockTransactionSection.Invoice;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusModel.SupplierSection;
using Microsoft.EntityFrameworkCore;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ClinicService.Tests;

/// <summary>
/// Purchases, returns, receipts, withdrawals, transfers, order requests, classifications and the
/// stock reports, and sales with their receipts, consumables, returns and reports. Drug 1 comes in boxes of 10 strips; stock 2 is the user's
/// second store.
/// </summary>
public class StockTransactionSectionTests : IDisposable
{
    /// <summary>
    /// Box and Strip are DrugUnitIds of drug 1, not UnitIds; the constructor gives Box a
    /// ConversionFactor of 10, so balances count one box as 10 strips. Stock is the store id taken
    /// from ClinicFixture, while store 2 is added in the constructor and store 3 appears only in
    /// single tests.
    /// </summary>
    private const int Clinic = ClinicFixture.ClinicId, Branch = ClinicFixture.BranchId, Stock = ClinicFixture.StockId, Box = 1, Strip = 2;
    private const string User = ClinicFixture.UserId;
    /// <summary>
    /// Static, so it is computed once when the type loads and shared by every test; documents and
    /// search dates all fall on this UTC midnight.
    /// </summary>
    private static readonly DateTime Today = DateTime.UtcNow.Date;
    /// <summary>
    /// xUnit constructs this class for every test, so this field and the constructor's seed rows
    /// are fresh in each test, and Dispose runs after each one.
    /// </summary>
    private readonly ClinicFixture f = new();

    /// <summary>
    /// Seeds the catalogue every test relies on: units 1 and 2, drug 1 (code 7) whose Box costs 20
    /// and Strip costs 2, supplier 1, and store 2 with its link to User.
    /// </summary>
    public StockTransactionSectionTests()
    {
        f.Seed(new Unit { UnitId = 1, ClinicId = Clinic, Name = "Box" }, new Unit { UnitId = 2, ClinicId = Clinic, Name = "Strip" },
            new Drug { DrugId = 1, ClinicId = Clinic, Code = 7, Name = "Aspirin", DrugUnit = [
                new DrugUnit { DrugUnitId = Box, ClinicId = Clinic, UnitId = 1, Order = 1, ConversionFactor = 10, Cost = 20 },
                new DrugUnit { DrugUnitId = Strip, ClinicId = Clinic, UnitId = 2, Order = 2, Cost = 2 }] },
            new Supplier { SupplierId = 1, ClinicId = Clinic, Name = "Acme" },
            new ClinicStock { ClinicStockId = 2, ClinicId = Clinic, ClinicBranchId = Branch, Name = "Second" },
            new ClinicUserClinicStock { ClinicUserId = User, ClinicStockId = 2 });
    }

    public void Dispose() => f.Dispose();

    /// <summary>
    /// Service methods return object, so serialising to JsonElement lets tests read properties by
    /// their serialised names, such as "Total" or the nested "returned" wrapper; System.Text.Json
    /// keeps C# property names unchanged by default.
    /// </summary>
    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the name is missing and GetInt32 throws
    /// InvalidOperationException when the value is not a number, so a renamed id fails the test at
    /// this call.
    /// </summary>
    private static int Id(JsonElement e, string name) => e.GetProperty(name).GetInt32();

    /// <summary>
    /// One line of drug 1 in boxes at 100 each, so the invoice Total is boxes × 100: Invoice(2)
    /// gives 200 and a count of 3 gives 300.
    /// </summary>
    private static PurchaseInvoiceViewModel Invoice(float boxes) => new()
    {
        ClinicStockId = Stock, ClinicBranchId = Branch, SupplierId = 1, ReleaseDate = Today,
        PurchaseInvoiceItem = [new() { DrugId = 1, DrugUnitId = Box, Count = boxes, ItemPrice = 100 }]
    };

    /// <summary>
    /// Moves boxes from Stock to store 2; after a receipt of 10 boxes, Transfer(4) leaves 60 strips
    /// in Stock and puts 40 in store 2.
    /// </summary>
    private static StockTransferViewModel Transfer(float boxes) => new()
    {
        FromClinicStockId = Stock, ToClinicStockId = 2, Type = TransferTypeEnum.Transfer, TransferDate = Today,
        StockTransferItem = [new() { DrugId = 1, DrugUnitId = Box, Count = boxes }]
    };

    /// <summary>
    /// Inserts a receipt row without going through IStockIncomingService, so no service check runs
    /// and any store id, even one the user can't use, can be given. Count is in boxes:
    /// Receive(Stock, 10) adds 100 strips to the balance.
    /// </summary>
    private void Receive(int stock, float count) => f.Seed(new StockIncoming
    {
        ClinicId = Clinic, CreatedId = User, ClinicStockId = stock, IncomingDate = Today,
        StockIncomingItem = [new() { ClinicId = Clinic, DrugId = 1, DrugUnitId = Box, Count = count }]
    });

    /// <summary>
    /// Runs the balance report with an empty search for the test user; the casts throw if the
    /// report's response or data type changes. Rows are per store and quantities are in strips, so
    /// callers order by ClinicStockId before comparing.
    /// </summary>
    private async Task<List<StocksBalanceViewModel>> Balances() =>
        (List<StocksBalanceViewModel>)((SearchResponseViewModel)await f.Get<IStockTransactionReportService>().StocksBalance(new(), Clinic, User)).Data!;

    /// <summary>
    /// The supplier ledger stays at one row for the invoice throughout: inserting 2 boxes at 100
    /// gives In = 200, editing the same line to 3 rewrites that row to 300, and Single would fail
    /// if a second row were added.
    /// </summary>
    [Fact]
    public async Task PurchaseInvoiceIsAddedEditedSearchedAndDeletedWithTheSupplierBalance()
    {
        var invoices = f.Get<IPurchaseInvoiceService>();
        var model = Invoice(2);
        var added = Json(await invoices.Insert(model, Clinic, User));
        Assert.Equal((200f, 200f), (added.GetProperty("Total").GetSingle(), f.Db.SupplierMoneyTransactions.Single().In));

        // The insert's PurchaseInvoiceId, Code and line id are copied onto the model so Edit
        // changes the existing line instead of treating it as a new one.
        model.PurchaseInvoiceId = Id(added, "PurchaseInvoiceId");
        model.Code = Id(added, "Code");
        model.PurchaseInvoiceItem[0].PurchaseInvoiceItemId = Id(added.GetProperty("PurchaseInvoiceItem")[0], "PurchaseInvoiceItemId");
        model.PurchaseInvoiceItem[0].Count = 3;
        var edited = Json(await invoices.Edit(model, Clinic, User));
        Assert.Equal((300f, 300f), (edited.GetProperty("Total").GetSingle(), f.Db.SupplierMoneyTransactions.Single().In));
        Assert.Equal(1, (await invoices.Search(new PurchaseInvoiceSearchModel { Take = 10 }, Clinic, User)).Total);

        // Deleting the invoice also removes its ledger row, so both sets end empty.
        Assert.True(await invoices.Delete(model.PurchaseInvoiceId.Value, Clinic, User));
        Assert.Empty(f.Db.PurchaseInvoices);
        Assert.Empty(f.Db.SupplierMoneyTransactions);
    }

    [Fact]
    public async Task PurchaseReturnNeedsTheReturnWindowAndCannotReturnMoreThanWasBought()
    {
        var bought = Json(await f.Get<IPurchaseInvoiceService>().Insert(Invoice(2), Clinic, User));
        var returns = f.Get<IReturnedPurchaseInvoiceService>();
        // Without a StockTransaction config there is no return window and the lookup by invoice
        // code finds nothing; the seeded DaysAllowedReturns of 30 makes the same invoice, dated
        // today, eligible.
        Assert.Null(await returns.CheckReturnedPurchaseInvoice(Id(bought, "Code"), Branch, Clinic, User));
        f.Seed(new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.StockTransaction, ConfigJson = """{"DaysAllowedReturns":30}""" });
        Assert.NotNull(await returns.CheckReturnedPurchaseInvoice(Id(bought, "Code"), Branch, Clinic, User));

        var itemId = Id(bought.GetProperty("PurchaseInvoiceItem")[0], "PurchaseInvoiceItemId");
        var model = new ReturnedPurchaseInvoiceViewModel
        {
            PurchaseInvoiceId = Id(bought, "PurchaseInvoiceId"), ReleaseDate = DateTime.UtcNow,
            ReturnedPurchaseInvoiceItem = [new() { PurchaseInvoiceItemId = itemId, Count = 3, ItemPrice = 100 }]
        };
        // 3 boxes exceed the 2 bought on that line, so Insert answers null rather than throwing,
        // and the same model then succeeds with 1 box.
        Assert.Null(await returns.Insert(model, Clinic, User));
        model.ReturnedPurchaseInvoiceItem[0].Count = 1;
        // Return results wrap the document under "returned", beside whatever else the service
        // answers.
        var added = Json(await returns.Insert(model, Clinic, User)).GetProperty("returned");
        // 1 box at ItemPrice 100 gives an Out of 100 on a supplier row linked to the return; the
        // ReturnedPurchaseInvoiceId filter keeps the purchase's own In row out of the match.
        Assert.Equal(100, f.Db.SupplierMoneyTransactions.Single(s => s.ReturnedPurchaseInvoiceId != null).Out);

        model.ReturnedPurchaseInvoiceId = Id(added, "ReturnedPurchaseInvoiceId");
        model.Code = Id(added, "Code");
        model.ReturnedPurchaseInvoiceItem[0].ReturnedPurchaseInvoiceItemId = Id(added.GetProperty("ReturnedPurchaseInvoiceItem")[0], "ReturnedPurchaseInvoiceItemId");
        model.ReturnedPurchaseInvoiceItem[0].Count = 2;
        var edited = Json(await returns.Edit(model, Clinic, User)).GetProperty("returned");
        // Editing to 2 boxes rewrites that same ledger row to 2 × 100 = 200 rather than adding
        // another.
        Assert.Equal((200f, 200f), (edited.GetProperty("Total").GetSingle(), f.Db.SupplierMoneyTransactions.Single(s => s.ReturnedPurchaseInvoiceId != null).Out));
        Assert.Equal(1, (await returns.Search(new ReturnedPurchaseInvoiceSearchModel { Take = 10 }, Clinic, User)).Total);

        Assert.True(await returns.Delete(model.ReturnedPurchaseInvoiceId.Value, Clinic, User));
        Assert.Empty(f.Db.ReturnedPurchaseInvoices);
    }

    /// <summary>
    /// Only the second invoice line, 4 gauze at 5, is returned, 1 unit at 5. A Total of 5 shows the
    /// return was priced against that line and its drug 2, not the first line's aspirin at 100 a
    /// box.
    /// </summary>
    [Fact]
    public async Task ReturnOfTheSecondInvoiceLineIsAnsweredWithItsDrug()
    {
        f.Seed(new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.StockTransaction, ConfigJson = """{"DaysAllowedReturns":30}""" },
            new Drug { DrugId = 2, ClinicId = Clinic, Code = 8, Name = "Gauze", DrugUnit = [new DrugUnit { DrugUnitId = 3, ClinicId = Clinic, UnitId = 1, Order = 1, Cost = 5 }] });
        var model = Invoice(2);
        model.PurchaseInvoiceItem.Add(new() { DrugId = 2, DrugUnitId = 3, Count = 4, ItemPrice = 5 });
        var bought = Json(await f.Get<IPurchaseInvoiceService>().Insert(model, Clinic, User));
        f.Db.ChangeTracker.Clear(); // as a new request would start

        var returned = await f.Get<IReturnedPurchaseInvoiceService>().Insert(new ReturnedPurchaseInvoiceViewModel
        {
            PurchaseInvoiceId = Id(bought, "PurchaseInvoiceId"), ReleaseDate = DateTime.UtcNow,
            ReturnedPurchaseInvoiceItem = [new() { PurchaseInvoiceItemId = Id(bought.GetProperty("PurchaseInvoiceItem")[1], "PurchaseInvoiceItemId"), Count = 1, ItemPrice = 5 }]
        }, Clinic, User);
        Assert.Equal(5f, Json(returned).GetProperty("returned").GetProperty("Total").GetSingle());
    }

    [Fact]
    public async Task StockReceiptIsAddedEditedSearchedAndDeletedOnlyInTheUsersStores()
    {
        var receipts = f.Get<IStockIncomingService>();
        var model = new StockIncomingViewModel { ClinicStockId = 3, IncomingDate = Today, StockIncomingItem = [new() { DrugId = 1, DrugUnitId = Box, Count = 2 }] };
        // Store 3 does not exist yet and is not linked to the user, so Insert answers null before
        // the valid store is tried.
        Assert.Null(await receipts.Insert(model, Clinic, User));
        model.ClinicStockId = Stock;
        var added = Json(await receipts.Insert(model, Clinic, User));

        model.StockIncomingId = Id(added, "StockIncomingId");
        model.Code = Id(added, "Code");
        // The edit swaps the only line: a new strip line of 5 is sent and the original box line is
        // listed for deletion, leaving a single line with Count 5.
        model.StockIncomingItem = [new() { DrugId = 1, DrugUnitId = Strip, Count = 5 }];
        model.StockIncomingItem_Delete = [Id(added.GetProperty("StockIncomingItem")[0], "StockIncomingItemId")];
        var edited = Json(await receipts.Edit(model, Clinic, User));
        Assert.Equal(5, Assert.Single(edited.GetProperty("StockIncomingItem").EnumerateArray()).GetProperty("Count").GetSingle());
        Assert.Equal(1, (await receipts.Search(new StockIncomingSearchModel { Take = 10 }, Clinic, User)).Total);

        // Deleting the receipt removes its item rows as well.
        Assert.True(await receipts.Delete(model.StockIncomingId.Value, Clinic, User));
        Assert.Empty(f.Db.StockIncomingItems);

        // A receipt of a store the user may not use can't be read, edited or deleted by its id.
        f.Seed(new ClinicStock { ClinicStockId = 3, ClinicId = Clinic, ClinicBranchId = Branch, Name = "Not theirs" });
        // Receive bypasses the service, so a receipt can exist in a store the user isn't linked
        // to.
        Receive(3, 1);
        model.StockIncomingId = f.Db.StockIncomings.Single().StockIncomingId;
        Assert.Null(await receipts.GetById(model.StockIncomingId.Value, Clinic, User));
        Assert.Null(await receipts.Edit(model, Clinic, User));
        Assert.False(await receipts.Delete(model.StockIncomingId.Value, Clinic, User));
        // The model still names Stock, so a stored ClinicStockId of 3 shows the rejected Edit
        // changed nothing; AsNoTracking reads the stored row rather than an entity the context may
        // hold.
        Assert.Equal(3, f.Db.StockIncomings.AsNoTracking().Single().ClinicStockId);
    }

    [Fact]
    public async Task StockWithdrawalIsAddedSearchedTotalledAndDeleted()
    {
        var withdrawals = f.Get<IStockOutcomingService>();
        // Two lines of drug 1, 3 strips and 1 box, both taken from Stock.
        var added = Json(await withdrawals.Insert(new StockOutcomingViewModel
        {
            ClinicStockId = Stock, OutcomingDate = Today, StockOutcomingItem = [new() { DrugId = 1, DrugUnitId = Strip, Count = 3 }, new() { DrugId = 1, DrugUnitId = Box, Count = 1 }]
        }, Clinic, User));

        Assert.Equal(1, (await withdrawals.Search(new StockOutcomingSearchModel { Take = 10 }, Clinic, User))!.Total);
        // TotalWithdrawals counts lines, not documents: Total is 2 for the two lines, while Skip 1
        // leaves only one row in Data.
        var lines = (await withdrawals.TotalWithdrawals(new TotalWithdrawalsSearchModel { Skip = 1, Take = 10 }, Clinic, User))!;
        Assert.Equal((2, 1), (lines.Total, Json(lines.Data).GetArrayLength()));

        Assert.True(await withdrawals.Delete(Id(added, "StockOutcomingId"), Clinic, User));
        Assert.Empty(f.Db.StockOutcomingItems);

        // A withdrawal from a store the user may not use can't be deleted by its id.
        f.Seed(new ClinicStock { ClinicStockId = 3, ClinicId = Clinic, ClinicBranchId = Branch, Name = "Not theirs" },
            new StockOutcoming { ClinicId = Clinic, CreatedId = User, ClinicStockId = 3, OutcomingDate = Today });
        // The withdrawal in store 3 is rejected by the user's store links, and the stored row is
        // untouched.
        Assert.False(await withdrawals.Delete(f.Db.StockOutcomings.Single().StockOutcomingId, Clinic, User));
        Assert.Single(f.Db.StockOutcomings);
    }

    [Fact]
    public async Task TransferMovesStockBetweenStoresAndStopOverdraftStopsOneThatTakesMoreThanTheStoreHolds()
    {
        Receive(Stock, 10);
        var transfers = f.Get<IStockTransferService>();
        // The receipt put 100 strips in Stock; moving 4 boxes leaves 60 there and 40 in store 2.
        var added = Json(await transfers.Insert(Transfer(4), Clinic, User));
        Assert.Equal([(Stock, 60f), (2, 40f)], (await Balances()).Select(b => (b.ClinicStockId, b.Quantity)).OrderBy(b => b.ClinicStockId));
        // 7 boxes is 70 strips against the 60 on hand, so Insert answers null and no second
        // transfer is stored.
        Assert.Null(await transfers.Insert(Transfer(7), Clinic, User));
        Assert.Single(f.Db.StockTransfers);

        // The line being edited gives back its own 4 boxes: 10 fit, 11 don't.
        var model = Transfer(11);
        model.StockTransferId = Id(added, "StockTransferId");
        model.Code = Id(added, "Code");
        model.StockTransferItem![0].StockTransferItemId = Id(added.GetProperty("StockTransferItem")[0], "StockTransferItemId");
        // 11 boxes need 110 strips, while Stock holds 60 plus the 40 this line gives back, 100 in
        // all.
        Assert.Null(await transfers.Edit(model, Clinic, User));
        model.StockTransferItem[0].Count = 10;
        Assert.NotNull(await transfers.Edit(model, Clinic, User));
        // With all 10 boxes moved, Stock holds 0 and the report lists a single row of 100 strips.
        Assert.Equal(100f, Assert.Single(await Balances()).Quantity);
        Assert.Equal(1, (await transfers.Search(new StockTransferSearchModel { Take = 10 }, Clinic, User)).Total);

        // An item id of another transfer in the delete list leaves that transfer whole.
        f.Seed(new StockTransfer { StockTransferId = 9, ClinicId = Clinic, CreatedId = User, FromClinicStockId = 2, Type = TransferTypeEnum.ExternalRequest,
            Status = TransferStatusEnum.Rejected, TransferDate = Today, StockTransferItem = [new() { StockTransferItemId = 9, ClinicId = Clinic, DrugId = 1, DrugUnitId = Box, Count = 1 }] });
        model.StockTransferItem_Delete = [9];
        Assert.NotNull(await transfers.Edit(model, Clinic, User));
        // Transfer 9 is seeded with explicit ids so its item id 9 can be put in the delete list of
        // transfer 1; the no-tracking read proves the item survives in the database.
        Assert.Single(f.Db.StockTransferItems.AsNoTracking(), i => i.StockTransferId == 9);

        f.Db.ChangeTracker.Clear(); // Delete reads the transfer untracked, as a new request's context would hold it
        Assert.True(await transfers.Delete(model.StockTransferId.Value, Clinic, User));
        // Deleting the transfer puts all 10 boxes back in Stock; the predicate picks the Stock row
        // whatever else the report lists.
        Assert.Equal(100f, Assert.Single(await Balances(), b => b.ClinicStockId == Stock).Quantity);
    }

    [Fact]
    public async Task IncomingTransferFromAnotherClinicEntersTheStoreOnlyWhenAccepted()
    {
        // Transfer 1 belongs to clinic 2 and is addressed to this clinic through ToClinicId, with
        // no receiving store; the answer model supplies ToClinicStockId.
        f.Seed(new Clinic { ClinicId = 2, Name = "Sister" }, new ClinicStock { ClinicStockId = 3, ClinicId = 2, ClinicBranchId = Branch, Name = "Theirs" },
            new StockTransfer
            {
                StockTransferId = 1, ClinicId = 2, CreatedId = User, FromClinicStockId = 3, ToClinicId = Clinic, Type = TransferTypeEnum.ExternalRequest,
                Status = TransferStatusEnum.Pinding, StockTransferItem = [new() { ClinicId = 2, DrugId = 1, DrugUnitId = Box, Count = 5 }]
            });
        var transfers = f.Get<IStockTransferService>();
        Assert.Equal("Sister", Json(await transfers.GetExternalTransferById(1, Clinic, User)).GetProperty("FromClinicName").GetString());

        // A rejection puts nothing in any store, so the balance report has no rows.
        var answer = new StockTransferViewModel { StockTransferId = 1, ToClinicStockId = Stock, Status = TransferStatusEnum.Rejected };
        await transfers.ChangeStockTransferStatus(answer, Clinic, User);
        Assert.Empty(await Balances());

        // Approving into Stock adds the 5 boxes, 50 strips, and ChangeStockTransferStatus now
        // answers non-null.
        answer.Status = TransferStatusEnum.Approved;
        Assert.NotNull(await transfers.ChangeStockTransferStatus(answer, Clinic, User));
        Assert.Equal(50f, Assert.Single(await Balances()).Quantity);
    }

    [Fact]
    public async Task OrderRequestIsAddedEditedSearchedAndDeleted()
    {
        var orders = f.Get<IOrderRequestService>();
        var model = new OrderRequestViewModel { ReleaseDate = Today, OrderRequestItem = [new() { DrugId = 1, DrugUnitId = Box, Count = 2 }] };
        var added = Json(await orders.Insert(model, Clinic, User));
        // Adding an order request sets IsLock on the drug it names.
        Assert.True(f.Db.Drugs.Single().IsLock);

        model.OrderRequestId = Id(added, "OrderRequestId");
        model.Code = Id(added, "Code");
        model.OrderRequestItem[0].OrderRequestItemId = Id(added.GetProperty("OrderRequestItem")[0], "OrderRequestItemId");
        model.OrderRequestItem[0].Count = 6;
        // Edit with the copied line id changes that line's Count to 6 instead of adding a line.
        Assert.Equal(6, Json(await orders.Edit(model, Clinic, User)).GetProperty("OrderRequestItem")[0].GetProperty("Count").GetSingle());
        // Search returns its rows as a list of OrderRequestViewModel in Data; the cast fails if
        // that changes.
        Assert.Single((List<OrderRequestViewModel>)(await orders.Search(new OrderRequestSearchModel { Take = 10 }, Clinic, User)).Data!);

        Assert.True(await orders.Delete(model.OrderRequestId.Value, Clinic, User));
        Assert.Empty(f.Db.OrderRequestItems);
    }

    [Fact]
    public async Task DocumentClassificationIsAddedListedEditedAndDeleted()
    {
        var classifications = f.Get<IStockDocumentClassificationService>();
        // Insert returns the saved model with its id filled in, and that same object is edited and
        // then deleted by its id.
        var added = (await classifications.Insert(new StockDocumentClassificationViewModel { Name = "Gift" }, Clinic, User))!;
        added.Name = "Donation";
        await classifications.Edit(added, Clinic, User);
        Assert.Equal("Donation", Assert.Single(await classifications.GetAll(Clinic, User)).Name);
        Assert.True(await classifications.Delete(added.StockDocumentClassificationId!.Value, Clinic, User));
    }

    /// <summary>In stock 1: bought 5 boxes, received 2, withdrew 3 strips, moved 1 box to stock 2, returned 1 box: 47 strips.</summary>
    private void SeedMovements()
    {
        // The line object is kept so its generated ids can be read once the invoice call has
        // returned.
        var bought = new PurchaseInvoiceItem { ClinicId = Clinic, DrugId = 1, DrugUnitId = Box, Count = 5 };
        f.Seed(new PurchaseInvoice { ClinicId = Clinic, Code = 1, ClinicStockId = Stock, ClinicBranchId = Branch, SupplierId = 1, CreatedId = User, ReleaseDate = Today, PurchaseInvoiceItem = [bought] });
        // The return is seeded in its own call after the invoice because it points at bought's
        // PurchaseInvoiceId and PurchaseInvoiceItemId.
        f.Seed(new ReturnedPurchaseInvoice { ClinicId = Clinic, PurchaseInvoiceId = bought.PurchaseInvoiceId, ReleaseDate = Today,
            ReturnedPurchaseInvoiceItem = [new() { ClinicId = Clinic, PurchaseInvoiceItemId = bought.PurchaseInvoiceItemId, Count = 1 }] });
        Receive(Stock, 2);
        // The approved transfer takes 1 box out of Stock and gives store 2 its only 10 strips.
        f.Seed(new StockOutcoming { ClinicId = Clinic, CreatedId = User, ClinicStockId = Stock, OutcomingDate = Today, StockOutcomingItem = [new() { ClinicId = Clinic, DrugId = 1, DrugUnitId = Strip, Count = 3 }] },
            new StockTransfer { ClinicId = Clinic, CreatedId = User, FromClinicStockId = Stock, ToClinicStockId = 2, Type = TransferTypeEnum.Transfer, Status = TransferStatusEnum.Approved,
                TransferDate = Today, StockTransferItem = [new() { ClinicId = Clinic, DrugId = 1, DrugUnitId = Box, Count = 1 }] });
    }

    [Fact]
    public async Task StockOnHandIsPurchasesAndReceiptsLessWithdrawalsTransfersAndReturnsAndItsWorkbookHoldsIt()
    {
        SeedMovements();
        var reports = f.Get<IStockTransactionReportService>();
        var model = new StockTransactionReportSearchModel { ClinicStockList = [Stock], Take = 10 };
        // 47 strips split by the Box factor of 10 into 4 whole boxes with 7 strips left, giving "4
        // Box 7 Strip".
        var row = Assert.Single((List<StockTransactionActualViewModel>)(await reports.ActualStockDrug(model, Clinic, User)).Data!);
        Assert.Equal((47f, "4 Box 7 Strip"), (row.Quantity, row.CountWithUnits));
        // Store 2 holds just the 1 box, 10 strips, moved there.
        Assert.Equal([(Stock, 47f), (2, 10f)], (await Balances()).Select(b => (b.ClinicStockId, b.Quantity)).OrderBy(b => b.ClinicStockId));

        // With "ar" the code 7 and quantity 47 come out in Arabic-Indic digits while unit names
        // stay as stored; row 3 is the first data row, and row 4 is empty because only one drug
        // has stock.
        using var workbook = new XLWorkbook(await reports.ExportActualStockDrug(model, Clinic, User, "ar"));
        var sheet = workbook.Worksheet(1);
        Assert.Equal(("٧", "Aspirin", "٤٧", "4 Box 7 Strip"), (sheet.Cell(3, 1).GetString(), sheet.Cell(3, 2).GetString(), sheet.Cell(3, 3).GetString(), sheet.Cell(3, 4).GetString()));
        Assert.True(sheet.Cell(4, 2).IsEmpty());
    }

    [Fact]
    public async Task MovementLogListsEveryDocumentLineOfTheStoreAndItsWorkbookHoldsThem()
    {
        SeedMovements();
        var reports = f.Get<IStockTransactionReportService>();
        // DateFrom and DateTo are both Today, the date every seeded document carries.
        var model = new StockTransactionReportSearchModel { ClinicStockList = [Stock], DateFrom = Today, DateTo = Today, Take = 10 };
        var log = await reports.StockTransactionLog(model, Clinic, User);
        // One log line per seeded document; ordering the enum values makes the check independent
        // of the order the log returns.
        Assert.Equal(
            [StockTransactionLogTypeEnum.InputStock, StockTransactionLogTypeEnum.PurchaseBill, StockTransactionLogTypeEnum.OutputStock,
             StockTransactionLogTypeEnum.TransferFromStock, StockTransactionLogTypeEnum.PurchaseReturnBill],
            ((List<StockTransactionLogViewModel>)log.Data!).Select(l => l.Type).Order());

        using var workbook = new XLWorkbook(await reports.ExportStockTransactionLog(model, Clinic, User, "ar"));
        var sheet = workbook.Worksheet(1);
        string[] types = ["تحويل من مخزن", "صادر مخزن", "فاتورة مشتريات", "مرتجع فاتورة مشتريات", "وارد مخزن"];
        // Rows 3 to 7 hold the five type names; both sides are sorted ordinally so only the set of
        // names is compared, and row 8 being empty shows there are exactly five.
        Assert.Equal(types.Order(StringComparer.Ordinal), Enumerable.Range(3, 5).Select(r => sheet.Cell(r, 1).GetString()).Order(StringComparer.Ordinal));
        Assert.True(sheet.Cell(8, 1).IsEmpty());

        // The export takes the end date as a whole day, as the screen does, and only the user's stores.
        f.Seed(new StockOutcoming { ClinicId = Clinic, CreatedId = User, ClinicStockId = Stock, OutcomingDate = Today.AddHours(10), StockOutcomingItem = [new() { ClinicId = Clinic, DrugId = 1, DrugUnitId = Strip, Count = 1 }] });
        // The withdrawal at 10:00 lies after Today's midnight, yet it fills row 8 because DateTo
        // counts the whole day; DateFrom is left unset.
        using var later = new XLWorkbook(await reports.ExportStockTransactionLog(new() { ClinicStockList = [Stock], DateTo = Today }, Clinic, User, "ar"));
        Assert.False(later.Worksheet(1).Cell(8, 1).IsEmpty());
        // Store 3 isn't linked to the user, and the test only requires that the export throws some
        // exception.
        await Assert.ThrowsAnyAsync<Exception>(() => reports.ExportStockTransactionLog(new() { ClinicStockList = [3] }, Clinic, User, "ar"));
    }

    [Fact]
    public async Task ConsumptionReportListsDrugsUsedOnTreatmentRecordsAndItsWorkbookHoldsThem()
    {
        // One treatment record uses 3 strips of drug 1 from Stock, with named patient, doctor and
        // operation for the report's columns.
        f.Seed(new Patient { PatientId = 1, ClinicId = Clinic, FullName = "Mona" }, new Doctor { DoctorId = 1, ClinicId = Clinic, Name = "Dr. Sami" },
            new Operation { OperationId = 1, ClinicId = Clinic, Name = "Laser" },
            new OperationRecord { OperationRecordId = 1, ClinicId = Clinic, CreatedId = User, ClinicBranchId = Branch, PatientId = 1, DoctorId = 1, OperationId = 1, OperationDate = Today },
            new OperationRecordDrug { ClinicId = Clinic, OperationRecordId = 1, DrugId = 1, DrugUnitId = Strip, ClinicStockId = Stock, Count = 3 });
        var consumption = f.Get<IStockConsumptionService>();

        var row = Assert.Single((List<StockConsumptionRow>)(await consumption.Search(new StockConsumptionSearchModel { Take = 10 }, Clinic, User)).Data!);
        // CostInStore is 3 × the strip cost of 2 = 6, held as a decimal.
        Assert.Equal(("Mona", "Dr. Sami", "Laser", 3f, 6m), (row.PatientName, row.DoctorName, row.OperationName, row.Count, row.CostInStore));
        // Nothing was received, so the drug used on the record drives Stock to −3 strips.
        Assert.Equal(-3f, Assert.Single(await Balances()).Quantity);

        // Columns 3 to 6 hold drug, doctor, patient and operation; row 4 being empty means one row
        // for the one record line.
        using var workbook = new XLWorkbook(await consumption.ExportStockConsumptioneReport(new StockConsumptionSearchModel(), Clinic, User, "en"));
        var sheet = workbook.Worksheet(1);
        Assert.Equal(("Aspirin", "Dr. Sami", "Mona", "Laser"), (sheet.Cell(3, 3).GetString(), sheet.Cell(3, 4).GetString(), sheet.Cell(3, 5).GetString(), sheet.Cell(3, 6).GetString()));
        Assert.True(sheet.Cell(4, 3).IsEmpty());
    }

    // Sales: patient 1 buys boxes at 50 (cost 20) from stock 1, which has received 10 boxes (100 strips).
    private void SeedSales()
    {
        // Patient 1 is given a code and mobile, and the 10-box receipt puts 100 strips in Stock.
        f.Seed(new Patient { PatientId = 1, ClinicId = Clinic, Code = 3, FullName = "Mona Ali", Mobile = "0100" });
        Receive(Stock, 10);
    }

    /// <summary>
    /// ItemDiscount applies per box when it is kept: with the permission, Sale(2, 10) sells for 2 ×
    /// (50 − 10) = 80, as the report test shows.
    /// </summary>
    private static SalesBillViewModel Sale(float boxes, float discount = 0) => new()
    {
        ClinicStockId = Stock, ClinicBranchId = Branch, PatientId = 1, ReleaseDate = Today,
        SalesBillItem = [new() { DrugId = 1, DrugUnitId = Box, Count = boxes, ItemPrice = 50, ItemDiscount = discount }]
    };

    [Fact]
    public async Task SaleTakesItsItemsOutOfTheStoreAndDeletingItPutsThemBack()
    {
        SeedSales();
        var bills = f.Get<ISalesBillService>();
        var model = Sale(3, discount: 5);
        var added = Json(await bills.Insert(model, Clinic, User));
        // Without the discount permission the discount is dropped.
        Assert.Equal((150f, 0f), (added.GetProperty("Total").GetSingle(), added.GetProperty("Discount").GetSingle()));
        // 3 boxes take 30 strips, leaving 70 of 100.
        Assert.Equal(70f, Assert.Single(await Balances()).Quantity);

        model.SalesBillId = Id(added, "SalesBillId");
        model.Code = Id(added, "Code");
        model.SalesBillItem[0].SalesBillItemId = Id(added.GetProperty("SalesBillItem")[0], "SalesBillItemId");
        model.SalesBillItem[0].Count = 4;
        model.Notes = "Walk in";
        // Editing to 4 boxes gives 4 × 50 = 200 and takes only the extra box, so Stock ends at 60,
        // not 30 lower.
        Assert.Equal(200f, Json(await bills.Edit(model, Clinic, User)).GetProperty("Total").GetSingle());
        Assert.Equal(60f, Assert.Single(await Balances()).Quantity);
        // Notes match without spaces or case.
        Assert.Equal(1, (await bills.Search(new SalesBillSearchModel { Take = 10, Notes = "walkin" }, Clinic, User)).Total);

        Assert.True(await bills.Delete(model.SalesBillId.Value, Clinic, User));
        // Deleting the bill returns all 4 boxes, restoring 100 strips.
        Assert.Equal(100f, Assert.Single(await Balances()).Quantity);
    }

    [Fact]
    public async Task SaleIsNotStoppedByTheStockOnHand()
    {
        SeedSales();
        // 12 boxes need 120 strips against the 100 held; the bill is still saved and the balance
        // drops to −20.
        Assert.NotNull(await f.Get<ISalesBillService>().Insert(Sale(12), Clinic, User));
        Assert.Equal(-20f, Assert.Single(await Balances()).Quantity);
    }

    [Fact]
    public async Task DeletingAPaidSaleRemovesItsPaymentWithThePaymentsCashBookEntry()
    {
        SeedSales();
        var bills = f.Get<ISalesBillService>();
        var id = Id(Json(await bills.Insert(Sale(1), Clinic, User)), "SalesBillId");
        // Explicit ids let the rows point at each other in one call: the receipt names patient
        // transaction 5, which names cash book entry 9 through CashClinicMoneyTransactionId.
        f.Seed(new ClinicMoneyTransaction
            {
                ClinicMoneyTransactionId = 9, ClinicId = Clinic, CreatedId = User, TransactionTypeId = ClinicMoneyTransactionTypeEnum.Patient, In = 50,
                ClinicBranchId = Branch, ClinicLockerId = ClinicFixture.LockerId
            },
            new PatientMoneyTransaction { PatientMoneyTransactionId = 5, ClinicId = Clinic, CreatedId = User, PatientId = 1, PayCash = 50, ClinicBranchId = Branch, CashClinicMoneyTransactionId = 9 },
            new SalesBillReceipt { ClinicId = Clinic, CreatedId = User, SalesBillId = id, Paid = 50, PatientMoneyTransactionId = 5 });
        // Deleting the bill follows that chain, leaving neither the patient payment nor its cash
        // book entry.
        Assert.True(await bills.Delete(id, Clinic, User));
        Assert.Empty(f.Db.PatientMoneyTransactions);
        Assert.Empty(f.Db.ClinicMoneyTransactions);
    }

    [Fact]
    public async Task ReceiptPdfHoldsTheItemsAndTheTotal()
    {
        SeedSales();
        var bills = f.Get<ISalesBillService>();
        var id = Id(Json(await bills.Insert(Sale(3), Clinic, User)), "SalesBillId");
        // The exported bytes are reopened in Import mode, which lets the page objects be read.
        using var pdf = PdfReader.Open(await bills.ExportReceiptReport(id, Clinic, User), PdfDocumentOpenMode.Import);
        // The lines are written as plain text strings, the Arabic labels as glyph ids.
        var content = string.Concat(pdf.Pages[0].Contents.Elements.Select(e => ((PdfDictionary)((PdfReference)e).Value).Stream.ToString()));
        // PDF literal strings are written in parentheses, so "(150.00)" is the total 3 × 50 with
        // two decimals.
        Assert.Contains("(Aspirin)", content);
        Assert.Contains("(150.00)", content);
    }

    [Fact]
    public async Task SalesReportTotalsAddUpFromTheBills()
    {
        SeedSales();
        // Granting the discount permission keeps the first bill's discount, unlike the first sale
        // test, where it was dropped.
        f.Grant(PartTypeEnum.CashRegisterModule, PermissionTypeEnum.DiscountPermission);
        var bills = f.Get<ISalesBillService>();
        var first = Id(Json(await bills.Insert(Sale(2, discount: 10), Clinic, User)), "SalesBillId");
        await bills.Insert(Sale(1), Clinic, User);
        // A receipt of 30 against the first bill only, seeded directly.
        f.Seed(new SalesBillReceipt { ClinicId = Clinic, CreatedId = User, SalesBillId = first, Paid = 30 });

        var search = new SalesBillSearchModel { Take = 10 };
        var rows = (List<SalesBillReportModel>)(await bills.SearchRecordReport(search, Clinic, User)).Data!;
        var total = await bills.SearchRecordReportTotal(search, Clinic, User);
        // Sales 80 + 50 = 130; cost 3 boxes × 20 = 60; net 130 − 60 = 70; paid 30; receivables 130
        // − 30 = 100.
        Assert.Equal((130f, 60f, 70f, 30f, 100f), (total.TotalSales, total.TotalCost, total.CenterNet, total.TotalPaid, total.OverdueReceivables));
        Assert.Equal((rows.Sum(r => r.TotalSales), 2), (total.TotalSales, rows.Count));
        var line = Assert.Single(await bills.GetReportItemLines(first, Clinic, User));
        // The first bill's single line: 2 boxes, sales 2 × (50 − 10) = 80, cost 2 × 20 = 40, net
        // 80 − 40 = 40.
        Assert.Equal((2f, 80f, 40f, 40f), (line.NetCount, line.LineSales, line.LineCost, line.LineNet));

        // A day's package credit of 40 is shared by the patient's bills with and without a doctor.
        f.Seed(new Operation { OperationId = 1, ClinicId = Clinic, Code = 1, Name = "Laser" }, new OperationRecord { ClinicId = Clinic, CreatedId = User, Code = 1, PatientId = 1,
            OperationId = 1, ClinicBranchId = Branch, Doctor = new Doctor { DoctorId = 5, ClinicId = Clinic }, OperationDate = Today,
            OperationRecordConsumable = [new() { ClinicId = Clinic, CreatedId = User, Price = 40 }], OperationRecordReceipt = [new() { ClinicId = Clinic, CreatedId = User,
                Paid = 40, PatientMoneyPackage = new() { ClinicId = Clinic, CreatedId = User, PatientId = 1, ClinicBranchId = Branch } }] });
        // Two report rows for the same patient and day: one with doctor 5, who performed the
        // operation, and one without a doctor.
        List<SalesBillReportModel> unpaid = [new() { PatientId = 1, ReleaseDate = Today, DoctorId = 5, TotalSales = 50 }, new() { PatientId = 1, ReleaseDate = Today, TotalSales = 50 }];
        // Called on the concrete class, so the cast throws if another implementation is
        // registered; it fills TotalPaid on the list it is given.
        await ((SalesBillService)bills).GetDoneReceiptsForClinicReportAsync(Clinic, unpaid);
        // The 40 is counted once across the two bills, not 40 on each.
        Assert.Equal(40f, unpaid.Sum(r => r.TotalPaid));
    }

    [Fact]
    public async Task SalesReportWorkbookHoldsEachBillItsLinesAndTheTotals()
    {
        SeedSales();
        var bills = f.Get<ISalesBillService>();
        await bills.Insert(Sale(2), Clinic, User);
        await bills.Insert(Sale(1), Clinic, User);
        using var workbook = new XLWorkbook(await bills.ExportSalesBillReport(new SalesBillSearchModel(), Clinic, User, "ar"));
        var sheet = workbook.Worksheet(1);
        // Title, header, then a summary and a line row per bill, then the totals.
        Assert.Equal(("Aspirin", "الإجمالي", 150.0), (sheet.Cell(4, 10).GetString(), sheet.Cell(7, 12).GetString(), sheet.Cell(7, 5).GetDouble()));
    }

    [Fact]
    public async Task EachSoldLineGetsAConsumableAtCostThatIsRepricedButNotDeletedByHand()
    {
        SeedSales();
        var id = Id(Json(await f.Get<ISalesBillService>().Insert(Sale(3), Clinic, User)), "SalesBillId");
        var consumables = f.Get<ISalesBillConsumableService>();
        var auto = f.Db.SalesBillConsumables.Single();
        // The sale adds one consumable for its line, priced at cost: 3 boxes × 20 = 60.
        Assert.Equal(60f, auto.Price);
        // The consumable the sale created can't be removed by hand, so Delete answers false.
        Assert.False(await consumables.Delete(auto.SalesBillConsumableId, Clinic, User));

        // A manual consumable on the same bill can be added, repriced and deleted freely.
        var manual = (await consumables.Insert(new SalesBillConsumableViewModel { SalesBillId = id, Title = "Bag", Price = 2 }, Clinic, User))!;
        manual.Price = 3;
        Assert.Equal(3f, (await consumables.Edit(manual, Clinic, User))!.Price);
        Assert.True(await consumables.Delete(manual.SalesBillConsumableId!.Value, Clinic, User));

        // Raising the box cost to 25 and calling UpdatePrices reprices the automatic consumable to
        // 3 × 25 = 75; Single also shows the manual one was removed and the automatic one kept.
        f.Db.DrugUnits.Single(u => u.DrugUnitId == Box).Cost = 25;
        await f.Db.SaveChangesAsync();
        Assert.True(await consumables.UpdatePrices(id));
        Assert.Equal(75f, f.Db.SalesBillConsumables.Single().Price);
    }

    [Fact]
    public async Task ReturnCannotExceedWhatWasSoldAndPutsItsItemsBackInTheStore()
    {
        SeedSales();
        var bills = f.Get<ISalesBillService>();
        var sale = Json(await bills.Insert(Sale(3), Clinic, User));
        var returns = f.Get<IReturnedSalesBillService>();
        // As with purchases, the bill can be found for return only once DaysAllowedReturns is
        // configured.
        Assert.Null(await returns.CheckReturnedSalesBill(Id(sale, "Code"), Branch, Clinic, User));
        f.Seed(new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.StockTransaction, ConfigJson = """{"DaysAllowedReturns":30}""" });
        Assert.NotNull(await returns.CheckReturnedSalesBill(Id(sale, "Code"), Branch, Clinic, User));

        var model = new ReturnedSalesBillViewModel
        {
            SalesBillId = Id(sale, "SalesBillId"), ReleaseDate = Today,
            ReturnedSalesBillItem = [new() { SalesBillItemId = Id(sale.GetProperty("SalesBillItem")[0], "SalesBillItemId"), Count = 4, ItemPrice = 50 }]
        };
        // 4 boxes exceed the 3 sold on that line, so Insert answers null.
        Assert.Null(await returns.Insert(model, Clinic, User));
        model.ReturnedSalesBillItem[0].Count = 1;
        var added = Json(await returns.Insert(model, Clinic, User)).GetProperty("returned");
        // The returned box puts 10 strips back: 70 + 10 = 80.
        Assert.Equal(80f, Assert.Single(await Balances()).Quantity);
        // A bill that has a return can no longer be deleted.
        Assert.False(await bills.Delete(model.SalesBillId, Clinic, User));
        var sold = Assert.Single((List<StockConsumptionRow>)(await f.Get<IStockConsumptionService>().Search(new StockConsumptionSearchModel { Take = 10 }, Clinic, User)).Data!);
        // The consumption report shows the sale net of the return, 3 − 1 = 2 boxes, tagged with
        // its sales bill source.
        Assert.Equal((StockConsumptionSourceType.SalesBill, 2f), (sold.SourceType, sold.Count));

        model.ReturnedSalesBillId = Id(added, "ReturnedSalesBillId");
        model.Code = Id(added, "Code");
        model.ReturnedSalesBillItem[0].ReturnedSalesBillItemId = Id(added.GetProperty("ReturnedSalesBillItem")[0], "ReturnedSalesBillItemId");
        model.ReturnedSalesBillItem[0].Count = 2;
        // Editing the return to 2 boxes gives 2 × 50 = 100 and puts one more box back in the
        // store.
        Assert.Equal(100f, Json(await returns.Edit(model, Clinic, User)).GetProperty("returned").GetProperty("Total").GetSingle());
        Assert.Equal(1, (await returns.Search(new ReturnedSalesBillSearchModel { Take = 10 }, Clinic, User)).Total);

        Assert.True(await returns.Delete(model.ReturnedSalesBillId.Value, Clinic, User));
        // After the edit Stock held 90; deleting the return takes its 2 boxes out again, back to
        // 100 − 30 = 70.
        Assert.Equal(70f, Assert.Single(await Balances()).Quantity);
    }

    [Fact]
    public async Task ReturnOfACompanyPatientsBillCreditsTheCompanyUntilTheReturnIsDeleted()
    {
        SeedSales();
        f.Seed(new Company { CompanyId = 1, ClinicId = Clinic, Name = "Insurer" },
            new ClinicConfig { ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.StockTransaction, ConfigJson = """{"DaysAllowedReturns":30}""" });
        // The tracked patient is changed and saved before the sale, so the bill is made for a
        // patient of company 1.
        f.Db.Patients.Single().CompanyId = 1;
        await f.Db.SaveChangesAsync();
        var sale = Json(await f.Get<ISalesBillService>().Insert(Sale(2), Clinic, User));
        var returns = f.Get<IReturnedSalesBillService>();
        var model = new ReturnedSalesBillViewModel
        {
            SalesBillId = Id(sale, "SalesBillId"), ReleaseDate = Today,
            ReturnedSalesBillItem = [new() { SalesBillItemId = Id(sale.GetProperty("SalesBillItem")[0], "SalesBillItemId"), Count = 1, ItemPrice = 50 }]
        };
        var added = Json(await returns.Insert(model, Clinic, User)).GetProperty("returned");
        // 1 returned box at 50 credits the company with an Out of 50 on a row linked to the
        // return.
        Assert.Equal(50f, f.Db.CompanyMoneyTransactions.Single(t => t.ReturnedSalesBillId != null).Out);

        model.ReturnedSalesBillId = Id(added, "ReturnedSalesBillId");
        model.Code = Id(added, "Code");
        model.ReturnedSalesBillItem[0].ReturnedSalesBillItemId = Id(added.GetProperty("ReturnedSalesBillItem")[0], "ReturnedSalesBillItemId");
        model.ReturnedSalesBillItem[0].Count = 2;
        Assert.NotNull(await returns.Edit(model, Clinic, User));
        // Edit rewrites that same company row to 2 × 50 = 100 rather than adding another.
        Assert.Equal(100f, f.Db.CompanyMoneyTransactions.Single(t => t.ReturnedSalesBillId != null).Out);

        Assert.True(await returns.Delete(Id(added, "ReturnedSalesBillId"), Clinic, User));
        // Deleting the return removes every company row linked to a return.
        Assert.DoesNotContain(f.Db.CompanyMoneyTransactions, t => t.ReturnedSalesBillId != null);
    }
}
