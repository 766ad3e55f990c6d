using Chronicle.Services;
using ClinicService.ManagementReportSection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ClinicService.BookingSection;

/// <summary>
/// Runs the due booking confirmations and the due management reports every minute while the host
/// runs, each time in a scope of its own.
/// </summary>
public class BookingMessageWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private readonly IServiceScopeFactory _scopeFactory;

    public BookingMessageWorker(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            using var scope = _scopeFactory.CreateScope();
            try
            {
                await scope.ServiceProvider.GetRequiredService<IBookingService>().ProcessDueConfirmMessagesAsync(stoppingToken);
                await scope.ServiceProvider.GetRequiredService<IManagementReportService>().ProcessDueReportsAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                await scope.ServiceProvider.GetRequiredService<IErrorLoggingService>().LogErrorAsync(ex, nameof(BookingMessageWorker));
            }
        }
    }
}
