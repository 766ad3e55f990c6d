using AutoMapper;
using Chronicle.Services;
using DraleTecCore.Models.BookingSection;
using DraleTecModel;
using DraleTecModel.BookingSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.BookingSection;

/// <summary>
/// Adds no members of its own; the booking status list comes entirely from BaseSystemLookupService
/// for BookingStatus and its view model.
/// </summary>
public class BookingStatusService(DraleTecContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
        IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
    : BaseSystemLookupService<BookingStatus, BookingStatusViewModel>(db, externalLogService, mapper, errorLogger,
        httpContextAccessor), IBookingStatusService;
