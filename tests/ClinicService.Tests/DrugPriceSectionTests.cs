/*
 * Tests the clinic's drug price list. It shows each drug unit's cost and selling price and lets a
 * price be updated only for units that belong to the calling clinic.
 */
using ClinicModel.DrugPriceSection;
using ClinicService.DrugPriceSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DrugSection;

namespace ClinicService.Tests;

public class DrugPriceSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task PriceListShowsTheClinicsUnitPricesAndUpdatesOnlyItsOwnUnits()
    {
        // A second clinic is seeded with its own drug and unit, so the price list and the update
        // have to leave that clinic's data out.
        f.Seed(new Clinic { ClinicId = 2 }, new Unit { UnitId = 1, ClinicId = C, Code = 1, Name = "Box" },
            new Drug { DrugId = 1, ClinicId = C, Code = 1, Name = "Aspirin",
                DrugUnit = [new DrugUnit { DrugUnitId = 1, ClinicId = C, Code = 1, UnitId = 1, Order = 1, Cost = 2, SellingPrice = 3 }] },
            new Drug { DrugId = 2, ClinicId = 2, Code = 1, Name = "Other clinic's",
                DrugUnit = [new DrugUnit { DrugUnitId = 2, ClinicId = 2, Code = 1, UnitId = 1, Order = 1 }] });
        var prices = f.Get<IDrugPriceService>();

        // Only clinic C's single drug is listed, and it has a single unit. The other clinic's drug
        // does not appear.
        var unit = Assert.Single(Assert.Single(await prices.GetPrices(C, U)).Units);
        Assert.Equal(("Box", 2f, 3f), (unit.UnitName, unit.Cost, unit.SellingPrice));

        // UpdateUnitPrice returns a (success, message) pair. A successful update shows up in the
        // next price list read.
        Assert.True((await prices.UpdateUnitPrice(new UpdateDrugUnitPriceModel { DrugUnitId = 1, Cost = 4, SellingPrice = 6 }, C, U)).success);
        Assert.Equal(6, (await prices.GetPrices(C, U))[0].Units[0].SellingPrice);
        // Unit 2 exists but belongs to clinic 2, so it is reported as not found rather than
        // updated.
        Assert.Equal((false, "Drug unit not found"), await prices.UpdateUnitPrice(new UpdateDrugUnitPriceModel { DrugUnitId = 2, SellingPrice = 9 }, C, U));
        // A model with no DrugUnitId set is rejected before any lookup, with its own message.
        Assert.Equal((false, "Invalid drug unit id"), await prices.UpdateUnitPrice(new UpdateDrugUnitPriceModel(), C, U));
    }
}
