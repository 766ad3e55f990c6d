/*
 * Contract for follow-up message templates tied to an operation: list by operation id, insert,
 * edit and delete, each scoped by clinic and clinic user.
 */
using ClinicModel.OperationRecordSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public interface IOperationFollowUpMessageTemplateService
    {
        Task<List<OperationFollowUpMessageTemplateViewModel>> GetForOperation(int operationId, int clinicId, string clinicUserId);
        Task<OperationFollowUpMessageTemplateViewModel> Insert(OperationFollowUpMessageTemplateViewModel model, int clinicId, string clinicUserId);
        Task<OperationFollowUpMessageTemplateViewModel> Edit(OperationFollowUpMessageTemplateViewModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Delete takes only the template id and returns a bool outcome.
        /// </summary>
        Task<bool> Delete(int id, int clinicId, string clinicUserId);
    }
}
