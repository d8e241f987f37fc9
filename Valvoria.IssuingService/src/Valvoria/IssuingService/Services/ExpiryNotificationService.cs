namespace Valvoria.IssuingService.Services;
using Microsoft.Extensions.Hosting;using Microsoft.Extensions.Logging;
public sealed class ExpiryNotificationService:BackgroundService
{
    private static readonly TimeSpan Interval=TimeSpan.FromHours(1);
    private readonly IServiceProvider _services;private readonly ILogger<ExpiryNotificationService> _log;
    public ExpiryNotificationService(IServiceProvider services,ILogger<ExpiryNotificationService> log){_services=services;_log=log;}
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Waits 30 s after start so migrations and seeding finish first; a stop during that wait ends quietly.
        try{await Task.Delay(TimeSpan.FromSeconds(30),stoppingToken).ConfigureAwait(false);}catch(OperationCanceledException){return;}
        while(!stoppingToken.IsCancellationRequested)
        {
            // A fresh scope per pass gives the runner its own DbContext. The notification log makes passes idempotent.
            try{using var scope=_services.CreateScope();var runner=scope.ServiceProvider.GetRequiredService<NotificationRunner>();var sent=await runner.RunOnceAsync(DateTime.UtcNow).ConfigureAwait(false);if(sent>0)_log.LogInformation("Sent {Count} licence notification(s).",sent);}
            catch(Exception ex){_log.LogError(ex,"Licence notification pass failed.");await CronFailedAsync(_services.CreateScope(),"licence notification pass",ex).ConfigureAwait(false);}
            try{await Task.Delay(Interval,stoppingToken).ConfigureAwait(false);}catch(OperationCanceledException){break;}
        }
    }
    /// <summary>A failed scheduled pass raises the default tenant's system.cron_failed alert, once a day per job.</summary>
    internal static async Task CronFailedAsync(IServiceScope scope,string job,Exception ex)
    {
        using(scope)await scope.ServiceProvider.GetRequiredService<AlertService>().RaiseAsync("default","system.cron_failed",$"[Valvoria] Scheduled job failed: {job}",$"The {job} failed.\n\n{ex.GetType().Name}: {ex.Message}",job).ConfigureAwait(false);
    }
}
