/*
 * Tests the drug catalogue: drugs and their units, locking, barcode rules taken from the clinic's
 * stock configuration, PDF barcode labels, and the category tree. The stock settings are stored as
 * a JSON ClinicConfig row, and the drug service reads them on insert, edit and label printing. The
 * labels are checked by walking the PDF content stream for its text strings.
 */
using System.Text.Json;
using ClinicModel.DrugSection;
using ClinicService.DrugSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.DrugSection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace ClinicService.Tests;

public class DrugSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    /// <summary>
    /// The stock-transaction settings are serialized to JSON in the clinic config row, which is
    /// where the drug service reads its barcode rules.
    /// </summary>
    private void SeedStockConfig(bool enableBarcode, int? barcodeLength) =>
        f.Seed(new ClinicConfig { ClinicId = C, ConfigId = ClinicConfigTypeEnum.StockTransaction,
            ConfigJson = JsonSerializer.Serialize(new StockTransactionConfig { EnableBarcode = enableBarcode, BarcodeLength = barcodeLength }) });

    [Fact]
    public async Task DrugIsAddedWithItsUnitsFoundEditedAndDeleted()
    {
        f.Seed(new Unit { UnitId = 1, ClinicId = C, Code = 1, Name = "Box" }, new DrugCategory { DrugCategoryId = 1, ClinicId = C, Code = 1, Name = "Pain" });
        var drugs = f.Get<IDrugService>();

        var added = await drugs.Insert(new DrugViewModel { Name = "Aspirin", Barcode = "ASP-1", IsActive = true, DrugCategoryId = 1,
            DrugUnit = [new DrugUnitViewModel { UnitId = 1, Order = 1, SellingPrice = 5 }] }, C, U);
        // The first drug in the clinic is given code 1.
        Assert.Equal(1, added.Code);
        var unitId = Assert.Single(added.DrugUnit!).DrugUnitId!.Value;

        Assert.Equal(1, (await drugs.Search(new DrugSearchModel { DrugName = "Asp", DrugCategoryId = 1 }, C, U)).Total);
        Assert.Equal(0, (await drugs.Search(new DrugSearchModel { Barcode = "XYZ" }, C, U)).Total);
        // The term "pain" appears only in the category name "Pain", not in the drug's name, so the
        // drug is found through its category and with a different letter case.
        Assert.Single((IEnumerable<object>)await drugs.SearchByTerm("pain", C, U));

        added.Name = "Aspirin 100";
        // The edit sends a new unit with Order 2 and lists the old unit id for deletion, so
        // exactly one unit with Order 2 remains.
        added.DrugUnit = [new DrugUnitViewModel { UnitId = 1, Order = 2 }];
        added.DrugUnit_Delete = [unitId];
        var edited = await drugs.Edit(added, C, U);
        Assert.Equal("Aspirin 100", edited.Name);
        Assert.Equal(2, Assert.Single(edited.DrugUnit!).Order);

        Assert.True(await drugs.Delete(added.DrugId!.Value, C, U));
        Assert.Null(await drugs.GetById(added.DrugId.Value, C, U));
        // Deleting the drug also removed its units from the database.
        Assert.Empty(f.Db.DrugUnits);
        // With no drugs left, GetAll throws a plain Exception.
        await Assert.ThrowsAsync<Exception>(() => drugs.GetAll(C, U));
    }

    [Fact]
    public async Task LockedDrugRefusesEditAndDeleteUntilUnlocked()
    {
        f.Seed(new Drug { DrugId = 1, ClinicId = C, Code = 1, Name = "Locked", IsLock = true });
        var drugs = f.Get<IDrugService>();
        var model = await drugs.GetById(1, C, U);
        model.Name = "Changed";

        // A locked drug is refused: Edit returns null and Delete returns false.
        Assert.Null(await drugs.Edit(model, C, U));
        Assert.False(await drugs.Delete(1, C, U));
        // After RemoveLock, the same model that was refused before is accepted.
        Assert.True(await drugs.RemoveLock(1, C, U));
        Assert.Equal("Changed", (await drugs.Edit(model, C, U)).Name);
        Assert.True(await drugs.Delete(1, C, U));
    }

    [Fact]
    public async Task BarcodeOfAnotherLengthThanTheClinicSetsIsRefused()
    {
        // Barcodes are disabled here, yet the length of 8 is still enforced on insert and edit.
        SeedStockConfig(enableBarcode: false, barcodeLength: 8);
        var drugs = f.Get<IDrugService>();

        // A three-character barcode is refused with null, and no drug row is written.
        Assert.Null(await drugs.Insert(new DrugViewModel { Name = "Short", Barcode = "123" }, C, U));
        Assert.Empty(f.Db.Drugs);
        var added = await drugs.Insert(new DrugViewModel { Name = "Right", Barcode = "12345678" }, C, U);
        added.Barcode = "123";
        // The same length rule on edit surfaces as an ArgumentException instead of null.
        await Assert.ThrowsAsync<ArgumentException>(() => drugs.Edit(added, C, U));
    }

    [Fact]
    public async Task BarcodeLabelIsAPdfWithTheNameTheBarcodeImageAndItsText()
    {
        f.Seed(new Drug { DrugId = 1, ClinicId = C, Code = 1, Name = "Aspirin", Barcode = "ASP-0001" });
        var drugs = f.Get<IDrugService>();
        // With no stock config the label is not printed and null is returned. Enabling barcodes
        // below makes PrintBarcode return a file path.
        Assert.Null(await drugs.PrintBarcode(1, C, U));

        SeedStockConfig(enableBarcode: true, barcodeLength: null);
        var path = await drugs.PrintBarcode(1, C, U);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var page = pdf.Pages[0];
        // The PDF's content stream is parsed, and its string operands are joined so they can be
        // searched for the name and the barcode text.
        var text = string.Join("\n", Strings(ContentReader.ReadContent(page)));
        Assert.Contains("Aspirin", text);
        Assert.Contains("ASP-0001", text);
        // An /XObject resource on the page shows that an embedded object, the barcode image, is
        // present.
        Assert.NotNull(page.Resources.Elements.GetDictionary("/XObject"));
    }

    /// <summary>
    /// Recursively collects the text of a PDF content tree. A CString yields its value, an operator
    /// yields the strings in its operands, a sequence flattens its children, and any other object
    /// yields nothing.
    /// </summary>
    internal static IEnumerable<string> Strings(CObject content) => content switch
    {
        CString s => [s.Value],
        COperator op => op.Operands.SelectMany(Strings),
        CSequence seq => seq.SelectMany(Strings),
        _ => [],
    };

    [Fact]
    public async Task CategoryCannotMoveUnderItsOwnDescendant()
    {
        var categories = f.Get<IDrugCategoryService>();
        var root = await categories.Insert(new DrugCategoryViewModel { Name = "Root" }, C, U);
        var child = await categories.Insert(new DrugCategoryViewModel { Name = "Child", ParentId = root.DrugCategoryId }, C, U);
        var grandchild = await categories.Insert(new DrugCategoryViewModel { Name = "Grandchild", ParentId = child.DrugCategoryId }, C, U);
        // GetAll returns an untyped result, so it is cast to count the three categories.
        Assert.Equal(3, ((IEnumerable<object>)await categories.GetAll(C, U)).Count());

        root.ParentId = grandchild.DrugCategoryId;
        // Making the root a child of its own grandchild would close a loop, so the edit is refused
        // with null.
        Assert.Null(await categories.Edit(root, C, U));
        root.ParentId = root.DrugCategoryId;
        // A category cannot be its own parent either.
        Assert.Null(await categories.Edit(root, C, U));

        grandchild.ParentId = root.DrugCategoryId;
        // Moving the grandchild up under the root creates no loop and is accepted.
        Assert.Equal(root.DrugCategoryId, (await categories.Edit(grandchild, C, U)).ParentId);
        Assert.True(await categories.Delete(grandchild.DrugCategoryId!.Value, C, U));
    }

    [Fact]
    public async Task DrugCompaniesAreListedEditedAndDeleted()
    {
        var companies = f.Get<IDrugCompanyService>();
        // Basic create, edit, list and delete for drug companies in an empty clinic.
        var added = await companies.Insert(new DrugCompanyViewModel { Name = "Pharco" }, C, U);
        added.Name = "Pharco Ltd";
        Assert.Equal("Pharco Ltd", (await companies.Edit(added, C, U)).Name);
        Assert.Single((IEnumerable<object>)await companies.GetAll(C, U));
        Assert.True(await companies.Delete(added.DrugCompanyId!.Value, C, U));
    }

    [Fact]
    public async Task UnitsAreListedEditedAndDeleted()
    {
        var units = f.Get<IUnitService>();
        // The same create, edit, list and delete cycle for units.
        var added = await units.Insert(new UnitViewModel { Name = "Strip" }, C, U);
        added.Name = "Blister";
        Assert.Equal("Blister", (await units.Edit(added, C, U)).Name);
        Assert.Single((IEnumerable<object>)await units.GetAll(C, U));
        Assert.True(await units.Delete(added.UnitId!.Value, C, U));
    }
}
