using Chronicle.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace HealthyPlusCommonHelper
{
    /// <summary>
    /// Runs one background job (such as sending the messages that are due) at a fixed interval
    /// while the host runs, each time in a scope of its own; a failed run is logged and the next
    /// one goes on.
    /// </summary>
    public class ScheduledWorker : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly Func<IServiceProvider, CancellationToken, Task> _run;

        public ScheduledWorker(IServiceScopeFactory scopeFactory, string name, TimeSpan interval, Func<IServiceProvider, CancellationToken, Task> run)
        {
            _scopeFactory = scopeFactory;
            _name = name;
            _interval = interval;
            _run = run;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(_interval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                using var scope = _scopeFactory.CreateScope();
                try
                {
                    await _run(scope.ServiceProvider, stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    await scope.ServiceProvider.GetRequiredService<IErrorLoggingService>().LogErrorAsync(ex, _name);
                }
            }
        }
    }
}
