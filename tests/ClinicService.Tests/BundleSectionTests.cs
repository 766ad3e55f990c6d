/*
 * Exercises IBundleService on packages of operations in clinic 1: adding with a derived total
 * price, searching, editing, deleting, sub-packages and locking. Every test builds bundles with
 * Package, which refers to the two operations the constructor seeds. Results are checked both on
 * the returned view models and on the rows in f.Db. SearchByTerm's result is read through a
 * JsonElement, so these tests depend on its serialized property names.
 */
using System.Text.Json;
using ClinicModel.BundleSection;
using ClinicService.BundleSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.BundleSection;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicService.Tests;

public class BundleSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public BundleSectionTests() =>
        f.Seed(new Operation { OperationId = 1, ClinicId = C, Code = 1, Name = "Laser" }, new Operation { OperationId = 2, ClinicId = C, Code = 2, Name = "Peeling" });

    public void Dispose() => f.Dispose();

    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>
    /// Two items: operation 1 twice at 100 and operation 2 four times at 25, so a new package
    /// totals 2*100 + 4*25 = 300.
    /// </summary>
    private static BundleViewModel Package(string name, int? parentId = null) => new()
    {
        Name = name, ParentId = parentId,
        BundleItem = [new BundleItemViewModel { OperationId = 1, Count = 2, Price = 100 }, new BundleItemViewModel { OperationId = 2, Count = 4, Price = 25 }],
    };

    [Fact]
    public async Task BundleIsAddedWithItsTotalFoundEditedAndDeleted()
    {
        var bundles = f.Get<IBundleService>();

        var added = await bundles.Insert(Package("glow"), C, U);
        Assert.Equal(300, f.Db.Bundles.Single().TotalPrice);
        Assert.Equal(["Laser", "Peeling"], added.BundleItem.Select(i => i.Name));

        Assert.Equal(1, (await bundles.Search(new BundleSearchModel { Name = "gl" }, C, U)).Total);
        // A patient booking of the bundle is expected to make SearchByTerm report BookingBundle 1.
        // The term "Gl" differs in case from the name "glow".
        f.Seed(new HealthyPlusModel.PatientSection.Patient { PatientId = 1, ClinicId = C, Code = 1 },
            new PatientBundle { PatientBundleId = 1, ClinicId = C, Code = 1, BundleId = added.BundleId!.Value, PatientId = 1, ClinicBranchId = 1 });
        Assert.Equal(1, Json(await bundles.SearchByTerm("Gl", null!, false, C, U))[0].GetProperty("BookingBundle").GetInt32());

        // Deleting the second item by id and raising the first to 150 keeps the total at 2*150 =
        // 300.
        added.BundleItem_Delete = [added.BundleItem[1].BundleItemId!.Value];
        added.BundleItem = [added.BundleItem[0]];
        added.BundleItem[0].Price = 150;
        var edited = await bundles.Edit(added, C, U);
        Assert.Single(edited.BundleItem);
        Assert.Equal(300, f.Db.Bundles.Single().TotalPrice);

        Assert.True(await bundles.Delete(added.BundleId.Value, C, U));
        Assert.Empty(f.Db.BundleItems);
        // ThrowsAsync checks the exact type, so GetAll must throw Exception itself, not a
        // subclass, after the only bundle is deleted.
        await Assert.ThrowsAsync<Exception>(() => bundles.GetAll(C, U));
    }

    [Fact]
    public async Task SubPackageNeedsCustomPackagesEnabledAndShowsUnderItsParent()
    {
        var bundles = f.Get<IBundleService>();
        var parent = await bundles.Insert(Package("Course"), C, U);
        // Until a Booking ClinicConfig with EnableBookCustomPackage is seeded, inserting a package
        // with a parent returns null instead of adding it.
        Assert.Null(await bundles.Insert(Package("Extra", parent.BundleId), C, U));

        f.Seed(new ClinicConfig { ClinicId = C, ConfigId = ClinicConfigTypeEnum.Booking,
            ConfigJson = JsonSerializer.Serialize(new BookingConfig { EnableBookCustomPackage = true }) });
        var extra = await bundles.Insert(Package("Extra", parent.BundleId), C, U);
        await bundles.Insert(Package("Deep", extra.BundleId), C, U);
        // Clearing the change tracker makes GetById load the children from the database instead of
        // using entities the inserts left tracked.
        f.Db.ChangeTracker.Clear();
        var child = Assert.Single((await bundles.GetById(parent.BundleId!.Value, C, U)).Childrens!);
        Assert.Equal(("Extra", 2), (child.Name, child.BundleItem.Count));
        Assert.Equal("Deep", Assert.Single(child.Childrens!).Name);
        Assert.Single(Json(await bundles.SearchByTerm("", null!, true, C, U)).EnumerateArray());
    }

    [Fact]
    public async Task LockedBundleTakesOnlyPricesAndCannotBeDeletedUntilUnlocked()
    {
        var bundles = f.Get<IBundleService>();
        var added = await bundles.Insert(Package("Glow"), C, U);
        f.Db.Bundles.Single().IsLock = true;
        f.Db.SaveChanges();

        added.Name = "Renamed";
        added.BundleItem[0].Price = 50;
        added.BundleItem[0].Count = 9;
        var edited = await bundles.Edit(added, C, U);
        // A locked bundle keeps its name and count 2 but takes the new price: 2*50 + 4*25 = 200.
        Assert.Equal(("Glow", 2, 200.0), (edited.Name, edited.BundleItem[0].Count, f.Db.Bundles.Single().TotalPrice));
        Assert.False(await bundles.Delete(added.BundleId!.Value, C, U));

        // After RemoveLock, the same view model applies in full, and the delete that was refused
        // while locked succeeds.
        Assert.True(await bundles.RemoveLock(added.BundleId.Value, C, U));
        Assert.Equal("Renamed", (await bundles.Edit(added, C, U)).Name);
        Assert.True(await bundles.Delete(added.BundleId.Value, C, U));
    }
}
