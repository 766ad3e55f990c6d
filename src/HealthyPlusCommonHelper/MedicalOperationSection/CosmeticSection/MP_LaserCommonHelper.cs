/*
 * Serves the laser sheet by handing the generic follow-up work to the medical operation helper,
 * with MP_Laser as the sheet table and MP_LaserPageModel as the page. View adds the clinic's laser
 * devices, ordered by name, to the sheet. Edit passes the page model straight through to be
 * written onto the sheet.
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
    public class MP_LaserCommonHelper : BaseCommonHelper, IMP_LaserCommonHelper
    {
        /// <summary>
        /// Does the reading, mapping and saving of the sheet for each medical operation type.
        /// </summary>
        private readonly IMedicalOperationCommonHelper medicalOperationCommonHelper;

        public MP_LaserCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor, IMedicalOperationCommonHelper medicalOperationCommonHelper)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
            this.medicalOperationCommonHelper = medicalOperationCommonHelper;
        }

        /// <summary>
        /// The sheet of the laser operation with the clinic's laser devices to pick from; null when
        /// there is no such operation.
        /// </summary>
        public async Task<object?> View(int id, int clinicId, bool ignoreClinic)
        {
            // The type check inside GetFollowup gives null for an id that belongs to another type,
            // such as a cosmetic procedure.
            var data = await medicalOperationCommonHelper.GetFollowup<MP_Laser, MP_LaserPageModel>(id, MedicalOperationTypeEnum.Laser, clinicId, ignoreClinic);
            if (data == null)
            {
                return null;
            }

            // Only devices whose DeviceTypeId equals the Laser enum value are listed, with no
            // active filter. The list always uses clinicId, even when ignoreClinic is true.
            var devices = await db.Devices.AsNoTracking()
                .Where(d => d.ClinicId == clinicId && d.DeviceTypeId == (int)DeviceTypeEnum.Laser)
                .OrderBy(d => d.Name)
                .Select(d => new { d.DeviceId, d.Name })
                .ToListAsync();
            // The result is an anonymous object whose two properties are named data and devices.
            return new { data, devices };
        }

        /// <summary>
        /// clinicId is not passed on: the sheet is found by medicalOperationId alone, and it is
        /// created on the first edit.
        /// </summary>
        public Task Edit(MP_LaserPageModel model, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId)
        {
            return medicalOperationCommonHelper.EditFollowup<MP_Laser, MP_LaserPageModel>(model, medicalOperationId, userType, userId);
        }
    }
}
