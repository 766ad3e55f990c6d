/*
 * Tests two services. The medicine pick list puts chosen ids before matches, and the dose service
 * needs a doctor user in the clinic before it can save.
 */
using ClinicModel.MedicineSection;
using ClinicService.MedicineSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.MedicineSection;

namespace ClinicService.Tests;

public class MedicineSectionTests : IDisposable
{
    private const int C = ClinicFixture.ClinicId;
    private const string U = ClinicFixture.UserId;
    private readonly ClinicFixture f = new();

    public void Dispose() => f.Dispose();

    [Fact]
    public async Task PickListPutsTheIncludedMedicinesFirstAndOnce()
    {
        f.Seed(new Medicine { MedicineId = 1, Title = "Panadol", TradeName = "Panadol", ScientificName = "Paracetamol" },
            new Medicine { MedicineId = 2, Title = "Brufen", TradeName = "Brufen", ScientificName = "Ibuprofen" });
        var medicines = f.Get<IMedicineService>();

        // PARA matches the first medicine's scientific name without regard to case. The included
        // id 2 brings in the second medicine, which does not match, and lists it first.
        var found = ((IEnumerable<object>)await medicines.SearchByTerm("PARA", "2", C, U)).Select(m => m.ToString()).ToList();
        Assert.Equal(2, found.Count);
        Assert.Contains("Brufen", found[0]);
        // Medicine 1 both matches and is included, yet it appears only once.
        Assert.Single((IEnumerable<object>)await medicines.SearchByTerm("para", "1", C, U));
        // An id list with a part that is not a number gives null.
        Assert.Null(await medicines.SearchByTerm("para", "1,x", C, U));
    }

    [Fact]
    public async Task DosesAreAddedUnderTheClinicsDoctorAndSearchedEditedAndDeleted()
    {
        var doses = f.Get<IMedicineDoseService>();
        // The clinic has no doctor user yet, so the insert returns null.
        Assert.Null(await doses.Insert(new MedicineDoseViewModel { Dose = "500 mg" }, C, U));

        f.Seed(new Doctor { DoctorId = 1, ClinicId = C }, new DoctorUser { Id = "doctor-1", ClinicId = C, DoctorId = 1 });
        var added = await doses.Insert(new MedicineDoseViewModel { Dose = "500 mg" }, C, U);
        await doses.Insert(new MedicineDoseViewModel { Dose = "1 tablet" }, C, U);
        // The dose's creator is the clinic's doctor user, not the calling user.
        Assert.Equal("doctor-1", f.Db.MedicineDoses.Single(d => d.Dose == "500 mg").CreatedId);
        // The term is trimmed, so " mg " finds 500 mg but not 1 tablet.
        Assert.Equal("500 mg", Assert.Single(await doses.Search(" mg ", C, U)).Dose);
        Assert.Equal(2, (await doses.GetAll(C, U)).Count);

        added.Dose = "250 mg";
        Assert.Equal("250 mg", (await doses.Edit(added, C, U)).Dose);
        Assert.True(await doses.Delete(added.MedicineDoseId!.Value, C, U));
    }
}
