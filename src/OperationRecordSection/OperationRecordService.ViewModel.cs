/*
 * Builds the view model for one operation record, limited to the given clinic. It loads the record
 * with its operation and maps it with AutoMapper. Separate queries then fill in the patient's
 * company, the drugs used, the laser pulse count for laser devices, bundle consumption with its
 * cash-conversion flag, and a summary of any linked booking. Any exception is logged with the
 * record id, and the method then returns null, the same as when the record is not found in that
 * clinic.
 */
using AutoMapper;
using ClinicModel.DrugSection;
using ClinicModel.OperationRecordSection;
using ClinicService.DrugSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using Microsoft.EntityFrameworkCore;

namespace ClinicService.OperationRecordSection {
    public partial class OperationRecordService : BaseBusinessService<HealthyPlusModel.OperationRecordSection.OperationRecord, ClinicModel.OperationRecordSection.OperationRecordViewModel>, IOperationRecordService {
        #region Get
        /// <summary>
        /// Callers cannot tell a missing record from a failed load, because both cases return null.
        /// </summary>
        public async Task<ClinicModel.OperationRecordSection.OperationRecordViewModel> GetViewModelById (int id, int clinicId) {
            try {
                // The Operation navigation is included because RelatedToTime is read from it
                // below. Filtering by clinicId means a matching id from another clinic counts as
                // not found.
                var operation = await db.OperationRecords.Include(s => s.Operation).FirstOrDefaultAsync(s => s.OperationRecordId == id && s.ClinicId == clinicId);
                if (operation == null)
                    return null;
                var viewModel = Mapper.Map<ClinicModel.OperationRecordSection.OperationRecordViewModel>(operation);
                viewModel.RelatedToTime = operation.Operation.RelatedToTime;
                // If no patient with this id exists in the clinic, this gets the default value of
                // CompanyId's type.
                viewModel.PatientCompanyId = await db.Patients.Where(p => p.PatientId == operation.PatientId && p.ClinicId == clinicId).Select(p => p.CompanyId).FirstOrDefaultAsync();

                // Each drug row is projected straight into a view model, and the helper fills in
                // the drug details.
                viewModel.OperationRecordDrug = await db.OperationRecordDrugs
                .Include(s => s.Drug)
                    .ThenInclude(s => s.DrugUnit)
                        .ThenInclude(s => s.Unit)
                .Where(s => s.ClinicId == clinicId && s.OperationRecordId == id)
                .Select(m => new OperationRecordDrugViewModel() {
                    OperationRecordDrugId = (int?)m.OperationRecordDrugId,
                    OperationDrugId = m.OperationDrugId,
                    Code = (int?)m.Code,
                    DrugId = m.DrugId,
                    DrugUnitId = m.DrugUnitId,
                    ClinicStockId = m.ClinicStockId,
                    Count = m.Count,
                    ExpirationDate = m.ExpirationDate,
                    Notes = m.Notes,
                    Drug = _drugHelper.SelectDrugDetails(m.Drug)
                })
                .ToListAsync();

                if (operation?.DeviceId != null) {
                    var device = await db.Devices.FirstOrDefaultAsync(x => x.ClinicId == clinicId && x.DeviceId == operation.DeviceId);
                    // Only laser devices set DeviceLaserCount and DeviceTypeId. For other device
                    // types, these fields keep whatever the mapper gave them.
                    if (device?.DeviceTypeId == (int)DeviceTypeEnum.Laser) {
                        var deviceLazer = await db.DeviceLasers.FirstOrDefaultAsync(s => s.OperationRecordId == (int?)id);
                        // This is null when no laser row is linked to this record.
                        viewModel.DeviceLaserCount = deviceLazer?.PlusesOut ?? null;
                        viewModel.DeviceTypeId = device.DeviceTypeId;
                    }
                }

                // Only the first bundle-consumption row is used. The receipt is looked up only
                // when that row exists, so otherwise ConvertMoneyToCash keeps its mapped value.
                var patientBundleConsuming = await db.PatientBundleConsumings.FirstOrDefaultAsync(x => x.OperationRecordId == id);
                if (patientBundleConsuming != null) {
                    viewModel.PatientBundleConsuming = Mapper.Map<ClinicModel.PatientSection.PatientBundleSection.PatientBundleConsumingViewModel>(patientBundleConsuming);
                    var operationRecordReceipt = await db.OperationRecordReceipts.FirstOrDefaultAsync(s => s.OperationRecordId == id);
                    if (operationRecordReceipt != null) {
                        viewModel.ConvertMoneyToCash = operationRecordReceipt.ConvertBundleMoneyToCash;
                    }
                }

                // This takes only the first booking link. LinkedBooking is null when there is
                // none, and an anonymous object otherwise.
                var linkedBooking = await db.BookingOperations
                    .Where(s => s.OperationRecordId == (int?)id)
                    .Include(s => s.Booking)
                    .Select(s => new {
                        s.BookingOperationId,
                        s.BookingId,
                        s.Booking.StartTime,
                        s.Booking.EndTime,
                        s.Booking.Code,
                        s.Booking.Notes
                    })
                    .FirstOrDefaultAsync();
                viewModel.LinkedBooking = linkedBooking;

                return viewModel;
            } catch (Exception ex) {
                await LogError(ex, id);
                return null;
            }
        }
        #endregion
    }
}
