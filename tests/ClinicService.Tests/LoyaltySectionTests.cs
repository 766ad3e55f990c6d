/*
 * Tests the patient loyalty scheme. Rates set per operation category decide how many points a paid
 * receipt earns, with the clinic default used for sales receipts. Points are spent by turning them
 * into a money package paid from the redemption locker. Each test seeds loyalty settings and one
 * patient, and reads the results from the point transactions and the cash book.
 */
using System.Text.Json;
using ClinicModel.LoyaltySection;
using ClinicService.LoyaltySection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.LoyaltySection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.Tests;

/// <summary>Loyalty rates, a patient's points and their redemption, and points earned by paid receipts.</summary>
public class LoyaltySectionTests : IDisposable
{
    private const int Clinic = ClinicFixture.ClinicId, Branch = ClinicFixture.BranchId, Locker = ClinicFixture.LockerId;
    private const string User = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    /// <summary>Loyalty on: 1 point per EGP by default, 10 points buy 1 EGP from the fixture's locker; one patient.</summary>
    public LoyaltySectionTests() => f.Seed(new Patient { PatientId = 1, ClinicId = Clinic, Code = 1 }, new ClinicConfig
    {
        ClinicId = Clinic, ConfigId = ClinicConfigTypeEnum.Loyalty,
        ConfigJson = $$"""{"EnableLoyalty":true,"DefaultPointsPerEGP":1,"PointsPerEGPToRedeem":10,"RedemptionClinicLockerId":{{Locker}}}""",
    });

    public void Dispose() => f.Dispose();

    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    [Fact]
    public async Task RatesNeedPatientAccessAndAreKeptOnePerCategory()
    {
        var loyalty = f.Get<ILoyaltyService>();
        var rate = new LoyaltyOperationCategoryRateViewModel { OperationCategoryId = 1, PointsPerEGP = 2, IsActive = true };
        // Editing rates needs UpdatePatient. With no permission, or with only getPatients, the
        // call throws.
        await Assert.ThrowsAsync<Exception>(() => loyalty.UpsertRate(rate, Clinic, User));
        f.Grant(PartTypeEnum.Patient, PermissionTypeEnum.getPatients);
        await Assert.ThrowsAsync<Exception>(() => loyalty.UpsertRate(rate, Clinic, User));
        f.Grant(PartTypeEnum.Patient, PermissionTypeEnum.UpdatePatient);

        Assert.True(await loyalty.UpsertRate(rate, Clinic, User));
        rate.PointsPerEGP = 3;
        // A second upsert for the same category updates the existing rate, so one rate with 3
        // points per EGP remains.
        Assert.True(await loyalty.UpsertRate(rate, Clinic, User));
        Assert.Equal(3, Assert.Single(await loyalty.GetRates(Clinic, User)).PointsPerEGP);
        rate.PointsPerEGP = -1;
        // A negative rate is rejected with an exception.
        await Assert.ThrowsAsync<Exception>(() => loyalty.UpsertRate(rate, Clinic, User));
    }

    [Fact]
    public async Task PaidReceiptsEarnPointsOnceAtTheCategoryRateOrTheDefault()
    {
        var record = new OperationRecord { ClinicId = Clinic, CreatedId = User, PatientId = 1, ClinicBranchId = Branch, Doctor = new Doctor { ClinicId = Clinic },
            Operation = new Operation { ClinicId = Clinic, Name = "Laser", OperationCategoryId = 1 } };
        var bill = new SalesBill { ClinicId = Clinic, PatientId = 1, ClinicBranchId = Branch, ClinicStockId = ClinicFixture.StockId };
        // Operation category 1 earns 2 points per EGP. The sales receipt has no category rate, so
        // it falls back to the default of 1.
        f.Seed(new OperationCategory { OperationCategoryId = 1, ClinicId = Clinic, Name = "Skin" },
            new LoyaltyOperationCategoryRate { ClinicId = Clinic, OperationCategoryId = 1, PointsPerEGP = 2, IsActive = true },
            new OperationRecordReceipt { ClinicId = Clinic, CreatedId = User, OperationRecord = record, Paid = 100 },
            new SalesBillReceipt { ClinicId = Clinic, SalesBill = bill, Paid = 50.4f });
        var loyalty = f.Get<ILoyaltyService>();
        var operationReceipt = f.Db.OperationRecordReceipts.Single().OperationRecordReceiptId;

        await loyalty.AwardForOperationRecordReceiptAsync(operationReceipt, Clinic, User);
        // Awarding the same receipt twice adds no second transaction.
        await loyalty.AwardForOperationRecordReceiptAsync(operationReceipt, Clinic, User);
        await loyalty.AwardForSalesBillReceiptAsync(f.Db.SalesBillReceipts.Single().SalesBillReceiptId, Clinic, User);

        // 100 paid at 2 points per EGP gives 200. 50.4 paid at 1 point per EGP gives 50, because
        // points are whole numbers.
        Assert.Equal([200, 50], f.Db.PatientLoyaltyPointTransactions.OrderBy(t => t.PatientLoyaltyPointTransactionId).Select(t => t.PointsIn).ToList());
        Assert.Equal(250, await loyalty.GetPatientPointsBalance(1, Clinic, User));
    }

    [Fact]
    public async Task RedeemingPaysAMoneyPackageFromTheRedemptionLockerWithinTheBalance()
    {
        // The patient starts with 250 earned points.
        f.Seed(new PatientLoyaltyPointTransaction { ClinicId = Clinic, PatientId = 1, ClinicBranchId = Branch, PointsIn = 250,
            TransactionTypeId = LoyaltyPointTransactionTypeEnum.EarnOperation, TransactionDate = new DateTime(2026, 3, 1) });
        f.Grant(PartTypeEnum.Patient, PermissionTypeEnum.UpdatePatient);
        var loyalty = f.Get<ILoyaltyService>();
        var redeem = new RedeemLoyaltyViewModel { PatientId = 1, ClinicBranchId = Branch, PointsToRedeem = 300, TransactionDate = new DateTime(2026, 3, 2) };

        // Asking for 300 points against a balance of 250 throws, and no cash is paid out.
        Assert.Equal("Not enough points.", (await Assert.ThrowsAsync<Exception>(() => loyalty.Redeem(redeem, Clinic, User))).Message);
        Assert.Empty(f.Db.ClinicMoneyTransactions);
        redeem.PointsToRedeem = 105;
        await loyalty.Redeem(redeem, Clinic, User);

        var cash = f.Db.ClinicMoneyTransactions.Single();
        var package = f.Db.PatientMoneyPackages.Single();
        // 105 points at 10 points per EGP would be 10.5 EGP. The withdrawal is 10 EGP, of type
        // ExpenseLoyaltyRedemption, from the configured locker.
        Assert.Equal((0f, 10f, ClinicMoneyTransactionTypeEnum.ExpenseLoyaltyRedemption, Locker), (cash.In, cash.Out, cash.TransactionTypeId, cash.ClinicLockerId));
        // The package records all 105 points as redeemed, together with the 10 EGP and the id of
        // the cash row that paid it.
        Assert.Equal((10f, 105, cash.ClinicMoneyTransactionId), (package.PayRedemption, package.RedemptionPoints, package.RedemptionClinicMoneyTransactionId));
        var summary = Json(await loyalty.GetPatientPointsSummary(1, Clinic, User));
        Assert.Equal((250, 105, 145), (summary.GetProperty("PointsEarned").GetInt32(), summary.GetProperty("PointsRedeemed").GetInt32(), summary.GetProperty("Balance").GetInt32()));
        var history = Json(await loyalty.GetPatientPointsTransactions(1, Clinic, User)).GetProperty("items");
        // The history is newest first, and each entry carries the balance after it: 145 after the
        // redemption, 250 after the earning.
        Assert.Equal([145, 250], history.EnumerateArray().Select(t => t.GetProperty("RunningBalance").GetInt32()));
        history = Json(await loyalty.GetPatientPointsTransactions(1, Clinic, User, skip: 1)).GetProperty("items");
        // Skipping the first entry still gives 250 for the older one, so running balances do not
        // depend on the page requested.
        Assert.Equal(250, Assert.Single(history.EnumerateArray()).GetProperty("RunningBalance").GetInt32());
    }
}
