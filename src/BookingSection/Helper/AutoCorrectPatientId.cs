/*
 * Links a booking that has no patient to an existing patient of the same clinic. It uses the first
 * of three tests that finds someone: the booking phone equal to a patient's first mobile, then
 * equal to the second mobile, then the best name score of at least 75. The name score is a
 * Levenshtein edit distance turned into a percentage of the longer name. The entity-based overload
 * holds the logic, and the id-based overload only loads the booking and delegates to it.
 */
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.BookingSection.Helper;

public partial class BookingHelper : BaseService, IBookingHelper
{
    /// <summary>
    /// Every dependency is passed to the base class, which supplies the db context and the
    /// ClinicConfig helper used below.
    /// </summary>
    public BookingHelper(HealthyPlusContext db,
    Chronicle.Services.IExternalApiLoggingService externalLogService,
    AutoMapper.IMapper mapper,
    Chronicle.Services.IErrorLoggingService errorLogger,
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
    }
    /// <summary>
    /// The booking is looked up by both booking id and clinic id, so an id from another clinic also
    /// throws as not found.
    /// </summary>
    public async Task AutoCorrectPatientId(int bookingId, int clinicId)
    {
        var model = await db.Bookings.FirstOrDefaultAsync(s => s.BookingId == bookingId && s.ClinicId == clinicId)
        ?? throw new Exception($"Booking with Id {bookingId} Not Found");
        await AutoCorrectPatientId(model, clinicId);
    }

    /// <summary>
    /// Nothing changes when the booking already has a patient or the clinic's booking config turns
    /// the feature off. Each successful match saves at once and stops, so later tests never
    /// override an earlier one.
    /// </summary>
    public async Task AutoCorrectPatientId(Booking model, int clinicId)
    {
        if (model.PatientId == null)
        {
            var settings = await ClinicConfig<HealthyPlusCore.Models.ClinicSection.ClinicConfig.BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);
            if (settings.EnableAutoCorrectPatientId)
            {

                // Exact Phone Match
                var patient = await db.Patients.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.Mobile == model.PatientPhone);

                if (patient != null)
                {
                    model.PatientId = patient.PatientId;
                    model.AutoCorrectPatientIdBy = AutoCorrectPatientIdByEnum.CloseMatchWithPrimaryPhone;
                    await db.SaveChangesAsync();
                    return;
                }

                // Fallback to secondary phone
                patient = await db.Patients.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.Mobile2 == model.PatientPhone);

                // This step is reached only when no patient's first mobile equals the booking
                // phone.
                if (patient != null)
                {
                    model.PatientId = patient.PatientId;
                    model.AutoCorrectPatientIdBy = AutoCorrectPatientIdByEnum.CloseMatchWithSecondaryPhone;
                    await db.SaveChangesAsync();
                    return;
                }

                // Closest name match, taken only when it is close: a similarity of at least 75, as
                // "Ann" and "Anna" have.
                var similarPatient = (await db.Patients
                    .Where(s => s.ClinicId == clinicId)
                    .Select(s => new
                    {
                        s.PatientId,
                        s.FullName,
                        Similarity = CalculateSimilarity(s.FullName, model.PatientName)
                    })
                    .ToListAsync())
                    .OrderByDescending(s => s.Similarity)
                    .FirstOrDefault();

                // All of the clinic's patients are loaded and scored in memory. Because the sort
                // is stable, equal scores keep query order. The result is null only when the
                // clinic has no patients.
                if (similarPatient != null && similarPatient.Similarity >= 75)
                {
                    model.PatientId = similarPatient.PatientId;
                    model.AutoCorrectPatientIdBy = AutoCorrectPatientIdByEnum.CloseMatchWithName;
                    await db.SaveChangesAsync();
                }
            }
        }
    }

    /// <summary>
    /// For example, "Sam" and "Pam" differ by one edit with a longer length of 3, giving (1 - 1/3)
    /// * 100 ≈ 66.7. That is below the 75 threshold, so they would not match.
    /// </summary>
    private static double CalculateSimilarity(string name1, string name2)
    {
        int maxLength = Math.Max(name1.Length, name2.Length);
        if (maxLength == 0)
        {
            return 1;
        }

        int distance = LevenshteinDistance(name1, name2);
        return (1.0 - (double)distance / maxLength) * 100;
    }

    /// <summary>
    /// Dynamic programming: distances[i, j] holds the fewest single-character edits that turn the
    /// first i characters of source into the first j characters of target. For example, "cat" to
    /// "cut" gives 1.
    /// </summary>
    private static int LevenshteinDistance(string source, string target)
    {
        var distances = new int[source.Length + 1, target.Length + 1];

        // Turning a prefix into an empty string takes one deletion per character, and the next
        // loop fills the row for insertions the same way.
        for (int i = 0; i <= source.Length; i++)
        {
            distances[i, 0] = i;
        }

        for (int j = 0; j <= target.Length; j++)
        {
            distances[0, j] = j;
        }

        for (int i = 1; i <= source.Length; i++)
        {
            for (int j = 1; j <= target.Length; j++)
            {
                // Each cell takes the cheapest of a deletion, an insertion, or a match or
                // substitution from the diagonal cell.
                int cost = source[i - 1] == target[j - 1] ? 0 : 1;
                distances[i, j] = Math.Min(Math.Min(distances[i - 1, j] + 1, distances[i, j - 1] + 1), distances[i - 1, j - 1] + cost);
            }
        }

        return distances[source.Length, target.Length];
    }

}

public partial interface IBookingHelper
{
    Task AutoCorrectPatientId(int bookingId, int clinicId);
    Task AutoCorrectPatientId(Booking model, int clinicId);
}
