/*
 * Declares the supplier-company service, which adds no members of its own and binds the generic
 * base service to SupplierCompany and SupplierCompanyViewModel.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.SupplierSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.SupplierSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.SupplierSection;

/// <summary>
/// The primary-constructor parameters go unchanged, in order, to the base constructor.
/// </summary>
public class SupplierCompanyService(
    HealthyPlusContext db,
    IExternalApiLoggingService externalLogService,
    IMapper mapper,
    IErrorLoggingService errorLogger,
    IHttpContextAccessor httpContextAccessor)
    : BaseBusinessService<SupplierCompany, SupplierCompanyViewModel>(db, externalLogService, mapper, errorLogger, httpContextAccessor),
        ISupplierCompanyService;
