/*
 * Tests for the operation and operation-category services, each run against a fresh ClinicFixture
 * that is disposed with the test class. Every test seeds rows straight into the fixture database
 * and resolves the service through f.Get. It then calls the service as clinic C and user U.
 * Results that come back as plain objects are serialized to JsonElement, so assertions read
 * properties by name instead of depending on the returned runtime type.
 */
using System.Text.Json;
using ClinicService.OperationSection;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.OperationSection;

namespace ClinicService.Tests;

public class OperationSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    /// <summary>
    /// Serializing to a JsonElement lets the tests read properties such as "OperationId" by name on
    /// results typed as object.
    /// </summary>
    private static JsonElement Json(object? result) => JsonSerializer.SerializeToElement(result);

    /// <summary>
    /// Code is set equal to id, and CreatedDate falls on January day id of 2026, so a higher id
    /// means a newer operation; the search paging test relies on that order. Each operation is
    /// linked to exactly one branch.
    /// </summary>
    private static Operation Op(int id, string name, int branchId, bool isLock = false) => new()
    {
        OperationId = id, ClinicId = C, Code = id, Name = name, Cost = 50, IsActive = true, IsLock = isLock,
        CreatedDate = new DateTime(2026, 1, id), ClinicBranchOperation = [new ClinicBranchOperation { ClinicBranchId = branchId }],
    };

    [Fact]
    public async Task OperationIsAddedWithItsDrugsAndBranchesFoundEditedAndDeleted()
    {
        f.Seed(new Unit { UnitId = 1, ClinicId = C, Code = 1, Name = "Box" },
            new Drug { DrugId = 1, ClinicId = C, Code = 1, Name = "Aspirin", DrugUnit = [new DrugUnit { DrugUnitId = 1, ClinicId = C, Code = 1, UnitId = 1 }] });
        var operations = f.Get<IOperationService>();

        // Inserts one operation with one drug row (unit 1, count 2) and a link to the fixture's
        // branch; the insert result is read as JSON for its new ids.
        var added = Json(await operations.Insert(new OperationViewModel { Name = "Cleaning", Cost = 100, IsActive = true,
            OperationDrug = [new OperationDrugViewModel { DrugId = 1, DrugUnitId = 1, Count = 2, IsActive = true }],
            ClinicBranchOperationList = [ClinicFixture.BranchId] }, C, U));
        var id = added.GetProperty("OperationId").GetInt32();
        var drugRow = added.GetProperty("OperationDrug")[0];
        // The returned drug row carries the Drug navigation with its name, so Insert hands back
        // the operation with its related drug loaded.
        Assert.Equal("Aspirin", drugRow.GetProperty("Drug").GetProperty("Name").GetString());

        // "Clean" finds "Cleaning", and the lowercase term "clean" also finds it through
        // SearchByTerm, so both lookups accept a partial name.
        Assert.Equal(1, (await operations.Search(new OperationSearchModel { Name = "Clean" }, C, U)).Total);
        Assert.Single(Json(await operations.SearchByTerm("clean", null!, C, U)).EnumerateArray());

        // The edit renames the operation and lists the existing drug row in OperationDrug_Delete;
        // the result must then hold no drug rows.
        var edited = Json(await operations.Edit(new OperationViewModel { OperationId = id, Code = 1, Name = "Deep cleaning", Cost = 120, IsActive = true,
            ClinicBranchOperationList = [ClinicFixture.BranchId], OperationDrug_Delete = [drugRow.GetProperty("OperationDrugId").GetInt32()] }, C, U));
        Assert.Equal("Deep cleaning", edited.GetProperty("Name").GetString());
        Assert.Empty(edited.GetProperty("OperationDrug").EnumerateArray());

        Assert.True(await operations.Delete(id, C, U));
        // Deleting the operation must also remove its branch link rows.
        Assert.Empty(f.Db.ClinicBranchOperations);
        await Assert.ThrowsAsync<Exception>(() => operations.GetAll(C, U));
    }

    [Fact]
    public async Task LockedOperationTakesOnlyCostAndActiveUntilUnlocked()
    {
        f.Seed(Op(1, "Filling", ClinicFixture.BranchId, isLock: true));
        var operations = f.Get<IOperationService>();
        // The same model is applied twice, once while the operation is locked and once after
        // RemoveLock, so only the lock state differs between the calls.
        var model = new OperationViewModel { OperationId = 1, Code = 1, Name = "Renamed", Cost = 70, IsActive = true, ClinicBranchOperationList = [ClinicFixture.BranchId] };

        var edited = Json(await operations.Edit(model, C, U));
        // While locked, the name stays "Filling" but the cost changes from 50 to 70.
        Assert.Equal(("Filling", 70f), (edited.GetProperty("Name").GetString(), edited.GetProperty("Cost").GetSingle()));
        Assert.True(await operations.RemoveLock(1, C, U));
        Assert.Equal("Renamed", Json(await operations.Edit(model, C, U)).GetProperty("Name").GetString());
    }

    [Fact]
    public async Task SearchFiltersAndPagesNewestFirst()
    {
        // Two of the three operations match "X-ray"; the panoramic one (id 2, created January 2)
        // is newer than plain "X-ray" (January 1).
        f.Seed(Op(1, "X-ray", 1), Op(2, "X-ray panoramic", 1), Op(3, "Cleaning", 1));
        var operations = f.Get<IOperationService>();

        var page = await operations.Search(new OperationSearchModel { Name = "X-ray", Take = 1 }, C, U);
        Assert.Equal(2, page.Total);
        // With Take = 1 the first page holds the newer match, while Total still counts both
        // matches.
        Assert.Equal("X-ray panoramic", Json(page.Data)[0].GetProperty("Name").GetString());
        var next = await operations.Search(new OperationSearchModel { Name = "X-ray", Skip = 1, Take = 1 }, C, U);
        Assert.Equal("X-ray", Json(next.Data)[0].GetProperty("Name").GetString());
    }

    [Fact]
    public async Task PickListHoldsTheUsersBranchesOperationsAndTheIncludedOnes()
    {
        // Operation 1 is in the user's branch, operation 2 in branch 2, and operation 3 is locked
        // in the user's branch.
        f.Seed(Op(1, "Here", ClinicFixture.BranchId), Op(2, "Other branch", 2), Op(3, "Locked", ClinicFixture.BranchId, isLock: true));
        var operations = f.Get<IOperationService>();

        // An empty term with no extra id returns only "Here", so operations of other branches and
        // locked operations are left out.
        Assert.Equal(["Here"], Json(await operations.SearchByTerm("", null!, C, U)).EnumerateArray().Select(o => o.GetProperty("Name").GetString()));
        // Passing "2" as the second argument adds operation 2 to the pick list, giving two
        // entries.
        Assert.Equal(2, Json(await operations.SearchByTerm("", "2", C, U)).GetArrayLength());
    }

    [Fact]
    public async Task BookingInstructionsComeFromTheOperationOrTheNearestCategoryAbove()
    {
        // Category 1 has instructions and its child, category 2, has none; operation 1 is moved
        // into the child, and operation 2 gets its own text.
        f.Seed(new OperationCategory { OperationCategoryId = 1, ClinicId = C, Code = 1, Name = "Dental", BookingInstructions = "Fast 2 hours" },
            new OperationCategory { OperationCategoryId = 2, ClinicId = C, Code = 2, Name = "Surgery", ParentId = 1 },
            Op(1, "Extraction", 1), Op(2, "Implant", 1));
        f.Db.Operations.Find(1)!.OperationCategoryId = 2;
        f.Db.Operations.Find(2)!.BookingInstructions = "Bring X-ray";
        f.Db.SaveChanges();
        var operations = f.Get<IOperationService>();

        // Operation 1 has no text and neither has its category, so the answer comes from the
        // parent category one level up.
        Assert.Equal("Fast 2 hours", await operations.GetBookingInstructions(1, C, U));
        Assert.Equal("Bring X-ray", await operations.GetBookingInstructions(2, C, U));
    }

    [Fact]
    public async Task CategoryTreeExpandsThroughEveryLevelAndRefusesACycle()
    {
        var categories = f.Get<IOperationCategoryService>();
        // Insert returns the stored view model, and its new OperationCategoryId is used as the
        // parent of the next level.
        var root = await categories.Insert(new OperationCategoryViewModel { Name = "Dental" }, C, U);
        var child = await categories.Insert(new OperationCategoryViewModel { Name = "Surgery", ParentId = root!.OperationCategoryId }, C, U);
        var grandchild = await categories.Insert(new OperationCategoryViewModel { Name = "Implants", ParentId = child!.OperationCategoryId }, C, U);
        Assert.Equal(3, (await categories.GetAll(C, U)).Count);

        // Children of the root include the grandchild as well as the direct child; Order() makes
        // the comparison independent of return order.
        Assert.Equal([child.OperationCategoryId!.Value, grandchild!.OperationCategoryId!.Value], (await categories.GetAllChildren([root.OperationCategoryId!.Value])).Order());
        root.ParentId = grandchild.OperationCategoryId;
        // Making the root a child of its own grandchild would form a loop, so Edit returns null; a
        // category set as its own parent is refused the same way.
        Assert.Null(await categories.Edit(root, C, U));
        root.ParentId = root.OperationCategoryId;
        Assert.Null(await categories.Edit(root, C, U));
        grandchild.Name = "Implantology";
        Assert.Equal("Implantology", (await categories.Edit(grandchild, C, U))!.Name);
        Assert.True(await categories.Delete(grandchild.OperationCategoryId.Value, C, U));
    }
}
