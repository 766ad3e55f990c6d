/*
 * Gives stock document classifications the shared behaviour of BaseBusinessService, typed on the
 * StockDocumentClassification entity and its view model. The class adds no members of its own, and
 * its constructor only passes the context, mapper, logging services and HTTP context accessor to
 * the base.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.StockTransactionSection;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace ClinicService.StockTransactionSection
{
    public class StockDocumentClassificationService : BaseBusinessService<StockDocumentClassification, StockDocumentClassificationViewModel>, IStockDocumentClassificationService
    {
        public StockDocumentClassificationService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
    }
}
