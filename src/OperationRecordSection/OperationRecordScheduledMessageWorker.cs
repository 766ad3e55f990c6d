using Chronicle.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ClinicService.OperationRecordSection
{
    /// <summary>
    /// Runs IOperationRecordScheduledMessageService.ProcessDueMessagesAsync every minute while the
    /// host runs, each time in a scope of its own.
    /// </summary>
    public class OperationRecordScheduledMessageWorker : BackgroundService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
        private readonly IServiceScopeFactory _scopeFactory;

        public OperationRecordScheduledMessageWorker(IServiceScopeFactory scopeFactory)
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
                    await scope.ServiceProvider.GetRequiredService<IOperationRecordScheduledMessageService>().ProcessDueMessagesAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    await scope.ServiceProvider.GetRequiredService<IErrorLoggingService>().LogErrorAsync(ex, nameof(OperationRecordScheduledMessageWorker));
                }
            }
        }
    }
}
