// Stand-in for the Chronicle logging library (not served by any registry): writes external API calls through ILogger.
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Chronicle.Services;

public class ExternalApiLoggingService : IExternalApiLoggingService
{
    private readonly ILogger<ExternalApiLoggingService> logger;

    public ExternalApiLoggingService(ILogger<ExternalApiLoggingService> logger)
    {
        this.logger = logger;
    }

    public Task LogAsync(int clinicId, string? clinicUserId, string method, int statusCode, object? requestObj, object? responseObj, string sellerEmail, string? route, string? httpMethod)
    {
        logger.LogInformation(
            "External call {Method} {HttpMethod} {Route} for clinic {ClinicId} by {ClinicUserId} ({SellerEmail}) answered {StatusCode}; request {Request}; response {Response}",
            method, httpMethod, route, clinicId, clinicUserId, sellerEmail, statusCode,
            JsonSerializer.Serialize(requestObj), JsonSerializer.Serialize(responseObj));
        return Task.CompletedTask;
    }
}
