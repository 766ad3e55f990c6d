/*
 * Validates and updates a patient's purchased bundle, looking it up by both bundle id and clinic
 * id so that another clinic's record is treated as not found. CheckPatientBundleItem throws when
 * the bundle is missing, has any return record, or is past its validity window, and otherwise
 * changes nothing. ChangePatientBundleStatus recomputes the stored status by comparing the
 * consumption records with each bundle item's allowed count, then saves it.
 */
using Chronicle.Services;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.PatientSection.PatientBundleSection.Helper;

public class PatientBundleHelper(
    HealthyPlusContext db, IExternalApiLoggingService externalLogService, AutoMapper.IMapper mapper,
    IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : BaseService(db, externalLogService,
    mapper, errorLogger, httpContextAccessor), IPatientBundleHelper
{
    public async Task CheckPatientBundleItem(int patientBundleId, int clinicId)
    {
        var patientBundle = await db.PatientBundles
            .Include(s => s.Bundle)
            .Include(s => s.ReturnedPatientBundle)
            .FirstOrDefaultAsync(s => s.PatientBundleId == patientBundleId && s.ClinicId == clinicId) ??
                            throw new Exception($"Patient Bundle with Id {patientBundleId} Not Found");

        if (patientBundle.ReturnedPatientBundle.Any())
        {
            throw new Exception("Patient Bundle has been refunded/settled");
        }

        // With no validity months the bundle never expires. Otherwise it expires at purchase time
        // plus that many months, and the check below treats the exact expiry instant as already
        // expired.
        var expiryDate = patientBundle.Bundle.PackageValidityByMonth.HasValue
            ? patientBundle.PurchaseDate.AddMonths(patientBundle.Bundle.PackageValidityByMonth.Value)
            : (DateTime?)null;

        if (expiryDate.HasValue && DateTime.UtcNow >= expiryDate.Value)
        {
            throw new Exception("Patient Bundle Has Expired");
        }
    }

    public async Task ChangePatientBundleStatus(int patientBundleId, int clinicId)
    {
        var patientBundle = await db.PatientBundles
            .Include(s => s.PatientBundleConsuming)
            .Include(s => s.Bundle)
            .ThenInclude(s => s.BundleItem)
            .FirstOrDefaultAsync(x => x.PatientBundleId == patientBundleId && x.ClinicId == clinicId) ??
                            throw new Exception($"Patient bundle with id {patientBundleId} not found");

        var status = PatientBundleStatusEnum.New;

        var isFinished = true;
        var haveConsuming = false;

        // For example, items allowing 3 and 2 uses with 3 and 0 consumed leave isFinished false
        // and haveConsuming true, giving PartialFinishedAndStillRemain. A bundle with no items
        // leaves isFinished true and is marked Finished.
        foreach (var item in patientBundle.Bundle.BundleItem)
        {
            var consumedCount = patientBundle.PatientBundleConsuming
                .Where(s => s.BundleItemId == item.BundleItemId)
                .Sum(s => s.Consuming);

            if (consumedCount > 0)
            {
                haveConsuming = true;
            }

            if (consumedCount < item.Count)
            {
                isFinished = false;
            }
        }

        if (isFinished)
        {
            status = PatientBundleStatusEnum.Finished;
        }
        else if (haveConsuming)
        {
            status = PatientBundleStatusEnum.PartialFinishedAndStillRemain;
        }
        else
        {
            status = PatientBundleStatusEnum.New;
        }

        patientBundle.PatientBundleStatus = status;

        // This writes every change tracked by the context, not only the status set above.
        await db.SaveChangesAsync();
    }
}
