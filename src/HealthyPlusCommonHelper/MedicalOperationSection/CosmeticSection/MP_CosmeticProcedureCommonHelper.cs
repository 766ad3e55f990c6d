/*
 * Serves the cosmetic procedure sheet by handing the generic follow-up work to the medical
 * operation helper, with MP_CosmeticProcedureFollowup as the sheet table and
 * MP_CosmeticProcedurePageModel as the page. View adds the clinic's active doctors to the sheet.
 * Edit passes the page model straight through to be written onto the sheet.
 */
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.MedicalOperationSection.CosmeticSection
{
    public class MP_CosmeticProcedureCommonHelper : BaseCommonHelper, IMP_CosmeticProcedureCommonHelper
    {
        /// <summary>
        /// Does the reading, mapping and saving of the sheet for each medical operation type.
        /// </summary>
        private readonly IMedicalOperationCommonHelper medicalOperationCommonHelper;

        public MP_CosmeticProcedureCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMedicalOperationCommonHelper medicalOperationCommonHelper)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            this.medicalOperationCommonHelper = medicalOperationCommonHelper;
        }

        /// <summary>
        /// The sheet of the cosmetic procedure with the clinic's active doctors to pick from; null
        /// when there is no such operation.
        /// </summary>
        public async Task<object?> View(int id, int clinicId, bool ignoreClinic)
        {
            // The type check inside GetFollowup gives null for an id that belongs to another type,
            // such as a laser operation.
            var data = await medicalOperationCommonHelper.GetFollowup<MP_CosmeticProcedureFollowup, MP_CosmeticProcedurePageModel>(id, MedicalOperationTypeEnum.CosmeticProcedure, clinicId, ignoreClinic);
            if (data == null)
            {
                return null;
            }

            // The doctor list is always filtered by clinicId, even when ignoreClinic let the
            // operation come from another clinic.
            var doctors = await db.Doctors.AsNoTracking()
                .Where(d => d.ClinicId == clinicId && d.IsActive)
                .OrderBy(d => d.Name)
                .Select(d => new { d.DoctorId, d.Name })
                .ToListAsync();
            // The result is an anonymous object whose two properties are named data and doctors.
            return new { data, doctors };
        }

        /// <summary>
        /// clinicId is not passed on: the sheet is found by medicalOperationId alone, and it is
        /// created on the first edit.
        /// </summary>
        public Task Edit(MP_CosmeticProcedurePageModel model, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId)
        {
            return medicalOperationCommonHelper.EditFollowup<MP_CosmeticProcedureFollowup, MP_CosmeticProcedurePageModel>(model, medicalOperationId, userType, userId);
        }
    }
}
