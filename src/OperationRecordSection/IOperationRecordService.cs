/*
 * Contract for operation records on the base business service. Besides search, it covers batch
 * insert, the doctor-case flag, search totals, a core delete, a report export, and label, receipt
 * and ticket printouts returned as strings. It also covers payment reads, full-procedure refunds
 * and payment allocation repair. Every call takes a clinic id and a clinic user id.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalStaffSection;
using HealthyPlusCore.Models.PatientSection;
using HealthyPlusModel.MedicalOperationSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public interface IOperationRecordService : IBaseBusinessService<OperationRecord, OperationRecordViewModel>
    {
        Task<SearchResponseViewModel> Search(OperationRecordSearchModel model, int clinicId, string clinicUserId);
        Task<bool> InsertList(List<OperationRecordViewModel> list, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns bool?, so a null outcome is possible besides true and false.
        /// </summary>
        Task<bool?> ChangeIsDoctorCase(int operationRecordId, bool isDoctorCase, int clinicId, string clinicUserId);
        /// <summary>
        /// SearchTotal, GetPaymentsOfOperationRecord and FixPaymentAllocation return dynamic, so
        /// this contract does not fix their shape.
        /// </summary>
        Task<dynamic> SearchTotal(OperationRecordSearchModel model, int clinicId, string clinicUserId);
        Task<bool> DeleteCore(int id, int clinicId, string clinicUserId);
        Task<string> ExportOperationRecordReport(OperationRecordSearchModel model, int clinicId, string clinicUserId, string lang);
        Task<string> PrintOperationRecordLabel(int id, int clinicId, string clinicUserId);
        Task<string> PrintOperationRecordReceipt(int id, int clinicId, string clinicUserId);
        Task<dynamic> GetPaymentsOfOperationRecord(int operationRecordId, int clinicId, string clinicUserId);
        Task<string> PrintOperationRecordTicket(int id, int clinicId, string clinicUserId);
        Task<RefundFullProcedureResponseModel> RefundFullProcedure(RefundFullProcedureModel model, int clinicId, string clinicUserId);
        Task<dynamic> FixPaymentAllocation(int operationRecordId, int clinicId, string clinicUserId);
    }
}
