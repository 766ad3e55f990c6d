/*
 * Contract for scheduled follow-up messages on operation records: schedule, cancel, read the
 * active one for a record, and a cancellable pass over due messages.
 */
using ClinicModel.OperationRecordSection;
using System.Threading;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public interface IOperationRecordScheduledMessageService
    {
        Task<OperationRecordScheduledMessageViewModel> Schedule(ScheduleOperationFollowUpMessageModel model, int clinicId, string clinicUserId);
        Task<bool> Cancel(int operationRecordScheduledMessageId, int clinicId, string clinicUserId);
        /// <summary>
        /// Returns a single view model, not a list.
        /// </summary>
        Task<OperationRecordScheduledMessageViewModel> GetActiveForOperationRecord(int operationRecordId, int clinicId, string clinicUserId);
        Task ProcessDueMessagesAsync(CancellationToken cancellationToken);
    }
}
