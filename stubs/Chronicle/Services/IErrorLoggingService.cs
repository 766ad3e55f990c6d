// Stand-in for the Chronicle logging library (not served by any registry): error logging.
namespace Chronicle.Services;

public interface IErrorLoggingService
{
    Task LogErrorAsync(Exception exception, object? context);
}
