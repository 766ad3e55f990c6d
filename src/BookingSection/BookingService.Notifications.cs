/*
 * Sends a push notification to a booking's assigned user when an appointment is created or
 * updated, and wires up the service's dependencies in its constructor. SendBookingNotifications
 * picks a title and message by action type and builds a redirect link by patient type. It then
 * hands the finished notification to HelperService. Any exception raised inside is caught and
 * logged with the request model, so a failed send does not reach the caller.
 */
using AutoMapper;
using ClinicModel.BookingSection;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Chronicle.Services;
using ClinicService.BookingSection.Helper;
using ClinicService.ClinicUserSection;
using ClinicService.ManagementReportSection;
using ClinicService.OperationSection;
using HealthyPlusCommonHelper;
using HealthyPlusCommonHelper.BookingSection;
using HealthyPlusCommonHelper.Common;
using HealthyPlusCommonHelper.MedicalStaffSection;
using HealthyPlusCore.Enums;
using System.Threading.Tasks;
using HealthyPlusCore.Models.NotificationSection;

namespace ClinicService.BookingSection;

public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
{
    /// <summary>
    /// The base class receives the context, the loggers, the mapper and the HTTP accessor; the
    /// remaining helpers and services are stored in fields for the other parts of this partial
    /// class.
    /// </summary>
    public BookingService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor,
        IOperationService operationService, IClinicUserService clinicUserService, IBookingHelper bookingHelper, IBookingCommonHelper bookingCommonHelper,
        IDoctorWorkingTimeCommonHelper doctorWorkingTimeCommonHelper, IMessageHelper messageHelper, IManagementReportService managementReportService)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
        _operationService = operationService;
        _clinicUserService = clinicUserService;
        _bookingHelper = bookingHelper;
        _bookingCommonHelper = bookingCommonHelper;
        _doctorWorkingTimeCommonHelper = doctorWorkingTimeCommonHelper;
        _messageHelper = messageHelper;
        _managementReportService = managementReportService;
    }

    #region Notification Works

    /// <summary>
    /// actionTypeId is matched against ActionTypeEnum values, so any value other than Create or
    /// Update falls through the switch and sends nothing.
    /// </summary>
    private async Task SendBookingNotifications(BookingViewModel requestModel, int actionTypeId)
    {
        try
        {
            // The recipient list holds only the assigned user, and that id may be null.
            var users = new List<int?> { requestModel.AssignedUserId };
            switch (actionTypeId)
            {
                // Only bookings with no offline queue entry notify; a create with OfflineQueue set
                // matches neither case and is skipped.
                case (int)ActionTypeEnum.Create when requestModel.OfflineQueue == null:
                    {
                        // Patients with a complete profile get a link to the pre-edit page by
                        // booking id and type, so BookingId 12 with type 3 gives
                        // /appointment/pre-edit/12/3; other patients get a link to the invoice of
                        // ParentId.
                        var pushNotification = new PushNotificationViewModel()
                        {
                            Title = "Someone book an appointment",
                            Message = $"{requestModel.PatientName} has booked the appointment @ {requestModel.ReservationNumber} of {requestModel.DoctorName}",
                            IsAutoRedirect = true,
                            UserIds = [.. users],
                            RedirectUrl = requestModel.PatientTypeId == (int)PatientTypeEnum.WithCompleteProfile
                                ? $"/appointment/pre-edit/{requestModel.BookingId}/{requestModel.BookingTypeId}"
                                : $"appointment/invoice/{requestModel.ParentId}",
                        };

                        await HelperService.SendPushNotificationToMultipleUsers(pushNotification);

                        break;
                    }
                // This builds the same payload as the create case, with only the title and message
                // wording changed.
                case (int)ActionTypeEnum.Update when requestModel.OfflineQueue == null:
                    {
                        var pushNotification = new PushNotificationViewModel()
                        {
                            Title = "Someone update an appointment",
                            Message = $"{requestModel.PatientName} has update the appointment @ {requestModel.ReservationNumber} of {requestModel.DoctorName}",
                            IsAutoRedirect = true,
                            UserIds = [.. users],
                            RedirectUrl = requestModel.PatientTypeId == (int)PatientTypeEnum.WithCompleteProfile
                                ? $"/appointment/pre-edit/{requestModel.BookingId}/{requestModel.BookingTypeId}"
                                : $"appointment/invoice/{requestModel.ParentId}",
                        };

                        await HelperService.SendPushNotificationToMultipleUsers(pushNotification);

                        break;
                    }
            }

        }
        catch (Exception ex)
        {
            // Logging the error here keeps a notification failure from failing the booking
            // operation that called this method.
            await LogError(ex, requestModel);
        }
    }

    #endregion
}
