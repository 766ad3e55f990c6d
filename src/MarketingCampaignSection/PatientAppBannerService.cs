/*
 * Manages a clinic's patient-app banner rows through the database context: listing, adding,
 * updating and removing them. Every query filters by clinicId, so a caller can only reach its own
 * clinic's banners. Each method catches its exceptions, hands them to LogError with an identifying
 * value, and returns null or false instead of throwing. Map builds the view models that every
 * successful read or write returns.
 */
using ClinicModel.MarketingCampaignSection;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.MarketingCampaignSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.MarketingCampaignSection
{
    public class PatientAppBannerService : BaseCommonHelper, IPatientAppBannerService
    {
        public PatientAppBannerService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<List<PatientAppBannerViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            try
            {
                // Rows are loaded first and mapped in memory. Sorting is by DisplayOrder
                // ascending, with ties newest id first: orders 1,1,2 with ids 5,9,3 come back as
                // 9,5,3.
                return (await db.PatientAppBanners
                    .AsNoTracking()
                    .Where(s => s.ClinicId == clinicId)
                    .OrderBy(s => s.DisplayOrder)
                    .ThenByDescending(s => s.PatientAppBannerId)
                    .ToListAsync())
                    .Select(Map)
                    .ToList();
            }
            catch (Exception e)
            {
                await LogError(e, clinicId);
                // On failure the caller gets null, not an empty list, so null and "no banners"
                // mean different things.
                return null;
            }
        }

        public async Task<PatientAppBannerViewModel> Insert(PatientAppBannerViewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // A blank or whitespace-only URL is rejected before the database is touched. It
                // returns the same null as a failure.
                if (string.IsNullOrWhiteSpace(model.BannerUrl))
                    return null;

                var entity = new PatientAppBanner
                {
                    ClinicId = clinicId,
                    Code = await NextCode<PatientAppBanner>(clinicId),
                    BannerUrl = model.BannerUrl.Trim(),
                    Title = model.Title?.Trim(),
                    Subtitle = model.Subtitle?.Trim(),
                    ActionRoute = model.ActionRoute?.Trim(),
                    ActionLink = model.ActionLink?.Trim(),
                    DisplayOrder = model.DisplayOrder,
                    IsActive = model.IsActive,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow
                };

                await db.PatientAppBanners.AddAsync(entity);
                // After saving, Entity Framework fills in the generated key on the tracked entity,
                // so Map returns the new PatientAppBannerId.
                await db.SaveChangesAsync();
                return Map(entity);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        public async Task<PatientAppBannerViewModel> Edit(PatientAppBannerViewModel model, int clinicId, string clinicUserId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(model.BannerUrl))
                    return null;

                // The entity is tracked here, so the property changes below are picked up by
                // SaveChangesAsync. An id belonging to another clinic is treated as not found.
                var entity = await db.PatientAppBanners.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId &&
                    s.PatientAppBannerId == model.PatientAppBannerId);

                if (entity == null)
                    return null;

                // Every editable field is overwritten, so a null Title or link in the model clears
                // the stored value. Code and the creation fields are left as they were.
                entity.BannerUrl = model.BannerUrl.Trim();
                entity.Title = model.Title?.Trim();
                entity.Subtitle = model.Subtitle?.Trim();
                entity.ActionRoute = model.ActionRoute?.Trim();
                entity.ActionLink = model.ActionLink?.Trim();
                entity.DisplayOrder = model.DisplayOrder;
                entity.IsActive = model.IsActive;
                entity.ModifiedId = clinicUserId;
                entity.ModifiedDate = DateTime.UtcNow;

                await db.SaveChangesAsync();
                return Map(entity);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        public async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            try
            {
                var entity = await db.PatientAppBanners.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId &&
                    s.PatientAppBannerId == id);

                // A missing id, or one owned by another clinic, returns false, just as an
                // exception does.
                if (entity == null)
                    return false;

                // The row is removed from the table, not flagged inactive.
                db.PatientAppBanners.Remove(entity);
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception e)
            {
                await LogError(e, id);
                return false;
            }
        }

        /// <summary>
        /// ClinicId, Code and the audit fields are not copied into the view model.
        /// </summary>
        private static PatientAppBannerViewModel Map(PatientAppBanner entity)
        {
            return new PatientAppBannerViewModel
            {
                PatientAppBannerId = entity.PatientAppBannerId,
                BannerUrl = entity.BannerUrl,
                Title = entity.Title,
                Subtitle = entity.Subtitle,
                ActionRoute = entity.ActionRoute,
                ActionLink = entity.ActionLink,
                DisplayOrder = entity.DisplayOrder,
                IsActive = entity.IsActive
            };
        }
    }
}
