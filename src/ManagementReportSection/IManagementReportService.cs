/*
 * Contract for sending the done-without-operation report over WhatsApp for one clinic, and for a
 * cancellable pass that handles reports that are due.
 */
using ClinicModel.ManagementReportSection;
using HealthyPlusCore.Models.BookingSection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ClinicService.ManagementReportSection
{
    public interface IManagementReportService
    {
        /// <summary>
        /// isScheduled and reportDate default to false and null, so a manual send can leave them
        /// out.
        /// </summary>
        Task<ManagementReportSendResultViewModel> SendDoneWithoutOperationReportWhatsApp(BookingSearchModel model, int clinicId, string clinicUserId, bool isScheduled = false, DateTime? reportDate = null);
        Task ProcessDueReportsAsync(CancellationToken cancellationToken);
    }
}
