using Chronicle.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ClinicService.MarketingCampaignSection
{
    /// <summary>
    /// Runs IMarketingCampaignService.ProcessDueMessagesAsync every few seconds while the host
    /// runs, each time in a scope of its own.
    /// </summary>
    public class MarketingCampaignMessageWorker : BackgroundService
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
        private readonly IServiceScopeFactory _scopeFactory;

        public MarketingCampaignMessageWorker(IServiceScopeFactory scopeFactory)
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
                    await scope.ServiceProvider.GetRequiredService<IMarketingCampaignService>().ProcessDueMessagesAsync(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    await scope.ServiceProvider.GetRequiredService<IErrorLoggingService>().LogErrorAsync(ex, nameof(MarketingCampaignMessageWorker));
                }
            }
        }
    }
}
