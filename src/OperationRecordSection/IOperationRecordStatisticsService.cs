/*
 * Contract for operation record statistics: a search that returns SP_OperationRecordStatistics
 * rows, and an export that returns a string. Both take the same search model, and the export also
 * takes a lang argument.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public interface IOperationRecordStatisticsService
    {
        Task<List<SP_OperationRecordStatistics>> Search(OperationRecordStatisticsSearchModel model, int clinicId, string clinicUserId);
        Task<string> ExportOperationRecordStatisticsReport(OperationRecordStatisticsSearchModel model, int clinicId, string clinicUserId, string lang);
    }
}
