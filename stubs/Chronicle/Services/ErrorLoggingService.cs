// Stand-in for the Chronicle logging library (not served by any registry): writes errors through ILogger.
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Chronicle.Services;

public class ErrorLoggingService : IErrorLoggingService
{
    private readonly ILogger<ErrorLoggingService> logger;

    public ErrorLoggingService(ILogger<ErrorLoggingService> logger)
    {
        this.logger = logger;
    }

    public Task LogErrorAsync(Exception exception, object? context)
    {
        string contextText;
        try
        {
            contextText = JsonSerializer.Serialize(context);
        }
        catch (Exception)
        {
            contextText = context?.ToString() ?? "null";
        }

        logger.LogError(exception, "Error with context {Context}", contextText);
        return Task.CompletedTask;
    }
}
