/*
 * Exposes lookup operations over booking statuses by inheriting all behaviour from the generic
 * system lookup base.
 */
using AutoMapper;
using Chronicle.Services;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.BookingSection;

/// <summary>
/// The primary constructor passes every dependency straight to the base, and the class adds no
/// members of its own.
/// </summary>
public class BookingStatusService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
        IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
    : BaseSystemLookupService<BookingStatus, BookingStatusViewModel>(db, externalLogService, mapper, errorLogger,
        httpContextAccessor), IBookingStatusService;
