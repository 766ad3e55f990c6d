/*
 * Tests for selling patient bundles, their payments and returns, expiry, repair of payment
 * allocation, and the Excel report. Each test seeds one bundle template with one patient and one
 * operation, then sells it through IPatientBundleService. Payments and permission grants go
 * through the fixture before the assertions read either the database or the service results
 * serialized to JSON.
 */
using System.Text.Json;
using ClinicModel.PatientSection.PatientBundleSection;
using ClinicService.PatientSection.PatientBundleSection;
using ClosedXML.Excel;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.PatientSection.PatientBundleSection;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.Tests;

/// <summary>PatientSection: patient bundles and their Excel report.</summary>
public class PatientBundleServiceTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>Patient 1 and bundle 1 (ten sessions at 100, price 1000), sold at most limit times.</summary>
    private void SeedTemplate(int? limit = null) => f.Seed(
        new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Laser", Cost = 120 },
        new Patient { PatientId = 1, ClinicId = C, Code = 1, FullName = "Sara" },
        new Bundle { BundleId = 1, ClinicId = C, Code = 1, Name = "Ten sessions", IsActive = true, TotalPrice = 1000, LimitedNumber = limit,
            BundleItem = [new BundleItem { BundleItemId = 1, ClinicId = C, Code = 1, OperationId = 1, Count = 10, Price = 100 }] });

    /// <summary>
    /// A sale of bundle 1 to patient 1 at its full price of 1000, in the fixture's branch; each
    /// call returns a new model, so tests can change one sale without touching another.
    /// </summary>
    private static PatientBundleViewModel Sale() => new() { BundleId = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, TotalPrice = 1000 };

    [Fact]
    public async Task BundleIsSoldUpToItsLimitFoundEditedAndDeletedWithItsPayments()
    {
        SeedTemplate(limit: 1);
        var bundles = f.Get<IPatientBundleService>();

        var sold = (await bundles.Insert(Sale(), C, U))!;
        // Selling up to the limit of 1 locks the template, and a second sale is refused with null.
        Assert.True(f.Db.Bundles.Single().IsLock);
        Assert.Null(await bundles.Insert(Sale(), C, U));
        // A cash payment of 400 into the fixture's locker counts against the sold bundle.
        await f.Get<IPatientBundlePaymentService>().Insert(new PatientBundlePaymentViewModel
            { PatientBundleId = sold.PatientBundleId!.Value, ClinicBranchId = ClinicFixture.BranchId, PayCash = 400, CashLockerId = ClinicFixture.LockerId }, C, U);

        var found = await bundles.Search(new PatientBundleSearchModel(), C, U);
        // Remaining is the price less payments: 1000 - 400 = 600.
        Assert.Equal((1, 600d), (found.Total, Json(found.Data)[0].GetProperty("Remaining").GetDouble()));
        sold.Notes = "front desk";
        Assert.Equal("front desk", (await bundles.Edit(sold, C, U))!.Notes);
        await Assert.ThrowsAsync<Exception>(() => bundles.GetAll(C, U));

        Assert.True(await bundles.Delete(sold.PatientBundleId.Value, C, U));
        Assert.Empty(f.Db.PatientBundles);
        // Deleting the bundle also removes the money transaction written for its payment.
        Assert.Empty(f.Db.ClinicMoneyTransactions);
    }

    [Fact]
    public async Task ReturnedBundleIsNotDeletedAndReturnDetailsNeedTheirPermission()
    {
        SeedTemplate();
        var bundles = f.Get<IPatientBundleService>();
        var id = (await bundles.Insert(Sale(), C, U))!.PatientBundleId!.Value;
        // A return record worth 50 is added against the sold bundle.
        f.Seed(new ReturnedPatientBundle { ClinicId = C, Code = 1, PatientBundleId = id, Money = 50, CreatedId = U });

        // A bundle that has a return record is not deleted, and Delete reports false.
        Assert.False(await bundles.Delete(id, C, U));
        // Without the SignReturnedDetails permission the Returned property is null; once the
        // permission is granted it lists the return with its Money of 50.
        Assert.Equal(JsonValueKind.Null, Json((await bundles.Search(new PatientBundleSearchModel(), C, U)).Data)[0].GetProperty("Returned").ValueKind);
        f.Grant(PartTypeEnum.PatientBundle, PermissionTypeEnum.SignReturnedDetails);
        Assert.Equal(50f, Json((await bundles.Search(new PatientBundleSearchModel(), C, U)).Data)[0].GetProperty("Returned")[0].GetProperty("Money").GetSingle());
    }

    [Fact]
    public async Task OnlyBundlesPastTheirEndDateExpire()
    {
        SeedTemplate();
        var bundles = f.Get<IPatientBundleService>();
        // One sale ended yesterday and the other ends tomorrow, so exactly one is past its end
        // date.
        var late = Sale();
        late.ExpirationDate = DateTime.UtcNow.AddDays(-1);
        var current = Sale();
        current.ExpirationDate = DateTime.UtcNow.AddDays(1);
        var lateId = (await bundles.Insert(late, C, U))!.PatientBundleId;
        await bundles.Insert(current, C, U);

        await bundles.SetExpiredBundles(C);
        // Sorting on PatientBundleId != lateId puts false first, so the expired bundle comes first
        // and the still-current one keeps NotStarted.
        Assert.Equal([PatientBundleStatusEnum.Expired, PatientBundleStatusEnum.NotStarted],
            f.Db.PatientBundles.OrderBy(b => b.PatientBundleId != lateId).Select(b => b.PatientBundleStatus));
    }

    [Fact]
    public async Task RepairDrawsTheDueAmountFromThePatientsUnallocatedDeposits()
    {
        SeedTemplate();
        // Two earlier deposits: 300 cash, then 900 cash with 100 refunded, leaving 800 usable from
        // the second.
        f.Seed(new PatientMoneyTransaction { ClinicId = C, CreatedId = U, Code = 1, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 300, TransactionDate = DateTime.UtcNow.AddDays(-2) },
            new PatientMoneyTransaction { ClinicId = C, CreatedId = U, Code = 2, PatientId = 1, ClinicBranchId = ClinicFixture.BranchId, PayCash = 900, Refund = 100, TransactionDate = DateTime.UtcNow.AddDays(-1) });
        var bundles = f.Get<IPatientBundleService>();
        var id = (await bundles.Insert(Sale(), C, U))!.PatientBundleId!.Value;

        var fixedUp = Json(await bundles.FixPaymentAllocation(id, C, U));
        // The 1000 due is drawn oldest first, taking 300 from the first deposit and 700 from the
        // second, which leaves Remaining at 0.
        Assert.Equal((1000f, 0f), (fixedUp.GetProperty("SettledAmount").GetSingle(), fixedUp.GetProperty("Remaining").GetSingle()));
        Assert.Equal([300f, 700f], f.Db.PatientBundlePayments.OrderBy(p => p.PatientBundlePaymentId).Select(p => p.PayCash));
        // A second repair finds nothing due and settles 0, so running the repair again adds no
        // payments.
        Assert.Equal(0f, Json(await bundles.FixPaymentAllocation(id, C, U)).GetProperty("SettledAmount").GetSingle());
    }

    [Fact]
    public async Task ReportExportsOneRowPerBundleItem()
    {
        SeedTemplate();
        var bundles = f.Get<IPatientBundleService>();
        await bundles.Insert(Sale(), C, U);

        // The report is built with the language code "en" and opened straight from the returned
        // stream.
        using var workbook = new XLWorkbook(await bundles.ExportPatientBundleReport(new PatientBundleSearchModel(), C, U, "en"));
        var sheet = workbook.Worksheet(1);
        // Row 3 is the data row for the single bundle item; column 2 holds the patient, column 11
        // the operation and column 17 the bundle price of 1000.
        Assert.Equal(("Sara", "Laser", 1000d), (sheet.Cell(3, 2).GetString(), sheet.Cell(3, 11).GetString(), sheet.Cell(3, 17).GetDouble()));
    }
}
