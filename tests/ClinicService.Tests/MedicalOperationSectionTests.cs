/*
 * Tests the medical operation services against a fixture database seeded in the constructor. The
 * seed holds two operations of patient 7 in the test clinic, a laser record of another clinic, and
 * a laser sheet filled only for operation 1. Each test resolves a service from the fixture, calls
 * it with the clinic and user constants, and checks either the returned models or the fixture's
 * database. Results that come back as anonymous objects are serialized to JSON elements so their
 * properties can be read by name.
 */
using System.Text.Json;
using ClinicService.MedicalOperationSection;
using ClinicService.MedicalOperationSection.CosmeticSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.MedicalStaffSection;

namespace ClinicService.Tests;

public class MedicalOperationSectionTests : IDisposable
{
    /// <summary>
    /// Every call passes this clinic id, so record 3, seeded under clinic 2, shows whether a call
    /// keeps to the caller's clinic.
    /// </summary>
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    /// <summary>
    /// xUnit creates the class once for each test, so every test gets its own fixture, released by
    /// Dispose.
    /// </summary>
    private readonly ClinicFixture f = new();

    public MedicalOperationSectionTests()
    {
        // Patient 7: a laser sheet (filled) and a cosmetic procedure (not filled yet); another clinic's laser record.
        f.Seed(
            new MedicalOperation { MedicalOperationId = 1, ClinicId = C, Code = 1, PatientId = 7, MedicalOperationTypeId = 2, Name = "Laser hair removal", OperationDate = new DateTime(2026, 1, 5) },
            new MedicalOperation { MedicalOperationId = 2, ClinicId = C, Code = 2, PatientId = 7, MedicalOperationTypeId = 1, Name = "Botox", OperationDate = new DateTime(2026, 2, 1) },
            new MedicalOperation { MedicalOperationId = 3, ClinicId = 2, Code = 1, PatientId = 7, MedicalOperationTypeId = 2, Name = "Laser hair removal", OperationDate = new DateTime(2026, 3, 1) },
            new MP_Laser { MedicalOperationId = 1, Fluence = 10, TreatmentArea = "chin" });
    }

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task RecordsAreSearchedSuggestedAndCheckedPerPatient()
    {
        var service = f.Get<IMedicalOperationService>();
        // Type 2 matches operations 1 and 3, but only operation 1 belongs to clinic C, so exactly
        // one row with id 1 is expected.
        var lasers = await service.Search(new MedicalOperationSearchModel { Type = 2, Take = 10 }, C, U);
        Assert.Equal(1, Assert.Single((List<MedicalOperationViewModel>)lasers.Data!).MedicalOperationId);
        // One name comes back for the term; the clinic 2 record with the same name does not add a
        // second.
        Assert.Equal(["Laser hair removal"], (List<string>)(await service.SuggestByTerm(new SuggestSearchModel { Term = "hair", Take = 5 }, C, U)).Data!);

        // For type 2 the count is 1, the clinic's filled laser sheet. For type 1 the operation
        // exists but has no sheet row, so hasRecords is false. An unknown type 9 gives a bare
        // false instead of an object.
        var laser = JsonSerializer.SerializeToElement(await service.CheckPreviousMedicalOperation(2, 7, C, U));
        Assert.Equal(1, laser.GetProperty("count").GetInt32());
        var cosmetic = JsonSerializer.SerializeToElement(await service.CheckPreviousMedicalOperation(1, 7, C, U));
        Assert.False(cosmetic.GetProperty("hasRecords").GetBoolean());
        Assert.Equal(false, await service.CheckPreviousMedicalOperation(9, 7, C, U));
    }

    [Fact]
    public async Task NoteIsTurnedIntoSheetFields()
    {
        var result = await f.Get<IMedicalOperationService>().ParseClinicalNote(
            new ParseClinicalNoteRequest { Note = "Diode laser on upper lip and chin, 12.5 J/cm2, spot 10 mm, 350 pulses. Botox 20 units forehead." }, C, U);

        // Each number is read from the unit beside it: 12.5 before J/cm2, 10 after spot, 350
        // before pulses and 20 before units.
        Assert.Equal((12.5, 10, 350, 20.0), (result.Fluence, result.SpotSize, result.PulseCount, result.Units));
        // Areas from both sentences are joined with commas in the order they appear in the note.
        Assert.Equal("upper lip, chin, forehead", result.TreatmentArea);
        // The procedure type is taken from the second sentence of the note.
        Assert.Equal("Botox", result.ProcedureType);
    }

    [Fact]
    public async Task LaserSheetIsViewedFoundByPatientAndEditedKeepingPatientAndOperation()
    {
        f.Seed(new Device { DeviceId = 4, ClinicId = C, Name = "Diode", DeviceTypeId = 1 });
        var service = f.Get<IMP_LaserService>();
        // View returns the sheet under data and the clinic's devices under devices. Operation 2 is
        // not a laser operation, so View returns null for it.
        var view = JsonSerializer.SerializeToElement(await service.View(1, C, U));
        Assert.Equal(10, view.GetProperty("data").GetProperty("Fluence").GetDouble());
        Assert.Equal("Diode", view.GetProperty("devices")[0].GetProperty("Name").GetString());
        Assert.Null(await service.View(2, C, U));
        // Patient 7 gets the page of operation 1. Patient 8 has none but still gets a page, with a
        // null operation id.
        Assert.Equal(1, (await service.GetByPatientId(7, C, U)).MedicalOperation.MedicalOperationId);
        Assert.Null((await service.GetByPatientId(8, C, U)).MedicalOperation.MedicalOperationId);

        var page = await service.GetById(1, C, U);
        page.Fluence = 14;
        // Edit must ignore the patient change while keeping the name and fluence changes. It
        // updates the existing sheet row rather than adding a second one.
        page.MedicalOperation.PatientId = 99;
        page.MedicalOperation.Name = "Laser, 2nd session";
        var edited = await service.Edit(page, C, U);

        Assert.Equal((14.0, 7, 1, "Laser, 2nd session"), (edited.Fluence!.Value, edited.MedicalOperation.PatientId, edited.MedicalOperation.MedicalOperationId!.Value, edited.MedicalOperation.Name));
        Assert.Single(f.Db.MP_Lasers);
        // Operation 3 belongs to clinic 2, so editing with its id returns null.
        page.MedicalOperation.MedicalOperationId = 3;
        Assert.Null(await service.Edit(page, C, U));
    }

    [Fact]
    public async Task CosmeticSheetIsViewedAndFilledOnFirstEdit()
    {
        f.Seed(new Doctor { DoctorId = 1, ClinicId = C, Name = "Dr. Adel", IsActive = true });
        var service = f.Get<IMP_CosmeticProcedureService>();
        var view = JsonSerializer.SerializeToElement(await service.View(2, C, U));
        Assert.Equal("Dr. Adel", view.GetProperty("doctors")[0].GetProperty("Name").GetString());

        var page = await service.GetById(2, C, U);
        page.ProcedureType = "Botox";
        page.Units = 20;
        // Operation 2 had no cosmetic sheet row, so this first Edit creates one. The edit keeps
        // patient 7 from the operation and writes a follow-up row for operation 2.
        var edited = await service.Edit(page, C, U);

        Assert.Equal(("Botox", 20.0, 7), (edited.ProcedureType, edited.Units!.Value, edited.MedicalOperation.PatientId));
        Assert.Equal(2, f.Db.MP_CosmeticProcedureFollowups.Single().MedicalOperationId);
    }

    [Fact]
    public async Task OperationTypesAreListed()
    {
        f.Seed(new MedicalOperationType { MedicalOperationTypeId = 1, NameEn = "Cosmetic procedure" }, new MedicalOperationType { MedicalOperationTypeId = 2, NameEn = "Laser" });
        // Both seeded types come back from GetAll, which takes no clinic argument.
        Assert.Equal(2, (await f.Get<IMedicalOperationTypeService>().GetAll()).Count);
    }
}
