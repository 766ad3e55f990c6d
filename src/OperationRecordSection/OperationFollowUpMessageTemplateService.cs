/*
 * Manages follow-up message templates for clinic operations. Each template applies either to one
 * operation or to a whole operation category, and carries a day offset and a message body. Every
 * public method first asks the clinic user service for permission on the Operation part: View for
 * reading, Edit for changes. Lookups of operations, categories and templates are filtered by
 * clinic id. Insert runs NormalizeScope before validating, so the Scope string decides which
 * target id is kept. Insert and Edit both reload the saved row with its operation and category so
 * Map can fill in the display names. Read and delete failures are logged and returned as an empty
 * list or false, while insert and edit failures are logged and rethrown.
 */
using ClinicModel.OperationRecordSection;
using ClinicService.ClinicUserSection;
using Chronicle.Services;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.OperationRecordSection
{
    public class OperationFollowUpMessageTemplateService : BaseCommonHelper, IOperationFollowUpMessageTemplateService
    {
        /// <summary>
        /// Set once in the constructor and used only for the permission checks at the start of each
        /// public method.
        /// </summary>
        IClinicUserService clinicUserService;

        public OperationFollowUpMessageTemplateService(
            HealthyPlusContext db,
            IClinicUserService clinicUserSer,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IExternalApiLoggingService externalLogService)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            clinicUserService = clinicUserSer;
        }

        /// <summary>
        /// Returns the active templates that apply to one operation: those tied to it directly plus
        /// the category-wide ones for its category. It returns an empty list when permission is
        /// denied, when the operation is not found in this clinic, or when an error occurs.
        /// </summary>
        public async Task<List<OperationFollowUpMessageTemplateViewModel>> GetForOperation(int operationId, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Operation, PermissionTypeEnum.View))
                    return new List<OperationFollowUpMessageTemplateViewModel>();

                Operation? operation = await db.Operations
                    .AsNoTracking()
                    .FirstOrDefaultAsync(o => o.ClinicId == clinicId && o.OperationId == operationId);

                if (operation == null)
                    return new List<OperationFollowUpMessageTemplateViewModel>();

                // If the operation has no category, categoryId is null and the categoryId != null
                // guard leaves out all category templates, so only direct ones are returned.
                int? categoryId = operation.OperationCategoryId;

                List<OperationFollowUpMessageTemplate> list = await db.OperationFollowUpMessageTemplates
                    .AsNoTracking()
                    .Include(t => t.Operation)
                    .Include(t => t.OperationCategory)
                    .Where(t =>
                        t.ClinicId == clinicId &&
                        t.IsActive &&
                        (t.OperationId == operationId ||
                         (t.OperationId == null &&
                          categoryId != null &&
                          t.OperationCategoryId == categoryId)))
                    .OrderByDescending(t => t.OperationId != null)
                    .ThenBy(t => t.DaysAfter)
                    .ThenBy(t => t.OperationFollowUpMessageTemplateId)
                    .ToListAsync();

                return list.Select(Map).ToList();
            }
            catch (Exception ex)
            {
                // After logging, the caller gets the same empty list as for "no templates", so an
                // error and an empty result look alike from outside.
                await LogError(ex, operationId);
                return new List<OperationFollowUpMessageTemplateViewModel>();
            }
        }

        /// <summary>
        /// Returns null without Edit permission. Invalid input raises an exception, which is logged
        /// and rethrown.
        /// </summary>
        public async Task<OperationFollowUpMessageTemplateViewModel?> Insert(
            OperationFollowUpMessageTemplateViewModel model,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Operation, PermissionTypeEnum.Edit))
                    return null;

                // This must run before the checks below. A Scope of "category" clears OperationId
                // even if one was supplied, so the category id is what gets validated and stored.
                NormalizeScope(model);

                // DaysAfter of 0 passes the check and only negative values are rejected. A body
                // that is only whitespace counts as missing.
                if (model.DaysAfter < 0 || string.IsNullOrWhiteSpace(model.MessageBody))
                    throw new Exception("DaysAfter and MessageBody are required.");

                // For example, Scope "category" with only OperationId filled ends up with both ids
                // null after normalization and is rejected here.
                if (model.OperationId == null && model.OperationCategoryId == null)
                    throw new Exception("OperationId or OperationCategoryId is required.");

                if (model.OperationId != null)
                {
                    // Confirms that the referenced operation belongs to this clinic before the
                    // template is linked to it.
                    Operation? op = await db.Operations.FirstOrDefaultAsync(o =>
                        o.ClinicId == clinicId && o.OperationId == model.OperationId);
                    if (op == null)
                        throw new Exception("Operation not found.");
                    // Operation-scoped rows store no category, so Map reports their Scope as
                    // "operation".
                    model.OperationCategoryId = null;
                }
                else if (model.OperationCategoryId != null)
                {
                    OperationCategory? cat = await db.OperationCategories.FirstOrDefaultAsync(c =>
                        c.ClinicId == clinicId && c.OperationCategoryId == model.OperationCategoryId);
                    if (cat == null)
                        throw new Exception("Operation category not found.");
                }

                // Code comes from the base NextCode for this clinic. The body is trimmed, and a
                // blank Name is stored as null rather than as an empty string.
                OperationFollowUpMessageTemplate entity = new()
                {
                    ClinicId = clinicId,
                    CreatedId = clinicUserId,
                    CreatedDate = DateTime.UtcNow,
                    Code = await NextCode<OperationFollowUpMessageTemplate>(clinicId),
                    OperationId = model.OperationId,
                    OperationCategoryId = model.OperationCategoryId,
                    DaysAfter = model.DaysAfter,
                    MessageBody = model.MessageBody.Trim(),
                    Name = string.IsNullOrWhiteSpace(model.Name) ? null : model.Name.Trim(),
                    IsActive = true
                };

                db.OperationFollowUpMessageTemplates.Add(entity);
                await db.SaveChangesAsync();

                // Reloaded with both navigation properties included so Map can fill OperationName
                // and OperationCategoryName.
                entity = await db.OperationFollowUpMessageTemplates
                    .Include(t => t.Operation)
                    .Include(t => t.OperationCategory)
                    .FirstAsync(t => t.OperationFollowUpMessageTemplateId == entity.OperationFollowUpMessageTemplateId);

                return Map(entity);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // Rethrown after logging so the caller still receives the validation message.
                throw;
            }
        }

        /// <summary>
        /// Updates only DaysAfter, MessageBody, Name and IsActive; the scope and target ids stay as
        /// inserted. Returns null when permission is denied, when no id is given, or when the
        /// template is not in this clinic.
        /// </summary>
        public async Task<OperationFollowUpMessageTemplateViewModel?> Edit(
            OperationFollowUpMessageTemplateViewModel model,
            int clinicId,
            string clinicUserId)
        {
            try
            {
                if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Operation, PermissionTypeEnum.Edit))
                    return null;

                if (model.OperationFollowUpMessageTemplateId == null)
                    return null;

                if (model.DaysAfter < 0 || string.IsNullOrWhiteSpace(model.MessageBody))
                    throw new Exception("DaysAfter and MessageBody are required.");

                OperationFollowUpMessageTemplate? entity = await db.OperationFollowUpMessageTemplates.FirstOrDefaultAsync(t =>
                    t.ClinicId == clinicId &&
                    t.OperationFollowUpMessageTemplateId == model.OperationFollowUpMessageTemplateId);

                if (entity == null)
                    return null;

                entity.DaysAfter = model.DaysAfter;
                entity.MessageBody = model.MessageBody.Trim();
                entity.Name = string.IsNullOrWhiteSpace(model.Name) ? null : model.Name.Trim();
                // IsActive is copied from the model, so Edit is also how a template is switched
                // off. GetForOperation skips inactive templates.
                entity.IsActive = model.IsActive;
                entity.ModifiedId = clinicUserId;
                entity.ModifiedDate = DateTime.UtcNow;

                await db.SaveChangesAsync();

                entity = await db.OperationFollowUpMessageTemplates
                    .Include(t => t.Operation)
                    .Include(t => t.OperationCategory)
                    .FirstAsync(t => t.OperationFollowUpMessageTemplateId == entity.OperationFollowUpMessageTemplateId);

                return Map(entity);
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                throw;
            }
        }

        /// <summary>
        /// Removes the row outright. Returns false when permission is denied, when the template is
        /// not found in this clinic, or when an error occurs.
        /// </summary>
        public async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            try
            {
                if (!await clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.Operation, PermissionTypeEnum.Edit))
                    return false;

                OperationFollowUpMessageTemplate? entity = await db.OperationFollowUpMessageTemplates.FirstOrDefaultAsync(t =>
                    t.ClinicId == clinicId && t.OperationFollowUpMessageTemplateId == id);

                if (entity == null)
                    return false;

                db.OperationFollowUpMessageTemplates.Remove(entity);
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, id);
                return false;
            }
        }

        /// <summary>
        /// A Scope of "Category" (compared case-insensitively) with OperationId 5 and category 2
        /// becomes category 2 only. With any other Scope and OperationId 5, the category is cleared
        /// and Scope becomes "operation". With no OperationId and no "category" scope, the model is
        /// left unchanged.
        /// </summary>
        private static void NormalizeScope(OperationFollowUpMessageTemplateViewModel model)
        {
            if (string.Equals(model.Scope, "category", StringComparison.OrdinalIgnoreCase))
            {
                model.OperationId = null;
            }
            else if (model.OperationId != null)
            {
                model.OperationCategoryId = null;
                model.Scope = "operation";
            }
        }

        /// <summary>
        /// Scope is derived from OperationId, not copied. The names are null when the navigation
        /// property was not loaded or has no target.
        /// </summary>
        private static OperationFollowUpMessageTemplateViewModel Map(OperationFollowUpMessageTemplate entity)
        {
            return new OperationFollowUpMessageTemplateViewModel
            {
                OperationFollowUpMessageTemplateId = entity.OperationFollowUpMessageTemplateId,
                OperationId = entity.OperationId,
                OperationCategoryId = entity.OperationCategoryId,
                DaysAfter = entity.DaysAfter,
                MessageBody = entity.MessageBody,
                Name = entity.Name,
                IsActive = entity.IsActive,
                OperationName = entity.Operation?.Name,
                OperationCategoryName = entity.OperationCategory?.Name,
                Scope = entity.OperationId != null ? "operation" : "category"
            };
        }
    }
}
