// Stand-in for the Chronicle logging library (not served by any registry): external API call logging.
namespace Chronicle.Services;

public interface IExternalApiLoggingService
{
    Task LogAsync(int clinicId, string? clinicUserId, string method, int statusCode, object? requestObj, object? responseObj, string sellerEmail, string? route, string? httpMethod);
}
