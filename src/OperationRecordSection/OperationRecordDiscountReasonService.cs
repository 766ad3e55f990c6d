/*
 * Gives operation-record discount reasons a data service by binding BaseBusinessService to the
 * OperationRecordDiscountReason entity and its view model. It adds no members of its own, and its
 * constructor only hands the database context, mapper, logging services and HTTP context accessor
 * to the base.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.OperationRecordSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.OperationRecordSection
{
    public class OperationRecordDiscountReasonService :
        BaseBusinessService<OperationRecordDiscountReason, OperationRecordDiscountReasonViewModel>,
        IOperationRecordDiscountReasonService
    {
        public OperationRecordDiscountReasonService(
            HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
