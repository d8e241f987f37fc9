/*
 * Hosted background loop that waits 20 seconds after start, then runs one WebhookDeliveryRunner
 * pass per interval (one minute by default) until the host stops.
 */
namespace Valvoria.IssuingService.Services;
using Microsoft.Extensions.Hosting;using Microsoft.Extensions.Logging;
public sealed class WebhookDeliveryService:BackgroundService
{
    private readonly IServiceScopeFactory _scopes;private readonly ILogger<WebhookDeliveryService> _log;private readonly TimeSpan _interval;
    public WebhookDeliveryService(IServiceScopeFactory scopes,ILogger<WebhookDeliveryService> log,TimeSpan? interval=null){_scopes=scopes;_log=log;_interval=interval??TimeSpan.FromMinutes(1);}
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the start delay ends the service without running a pass.
        try{await Task.Delay(TimeSpan.FromSeconds(20),stoppingToken).ConfigureAwait(false);}catch(OperationCanceledException){return;}
        while(!stoppingToken.IsCancellationRequested)
        {
            // A fresh scope per pass gives each run its own runner and scoped services, disposed
            // when the pass ends.
            try{using var scope=_scopes.CreateScope();var svc=scope.ServiceProvider.GetRequiredService<WebhookDeliveryRunner>();var done=await svc.RunOnceAsync(DateTime.UtcNow).ConfigureAwait(false);if(done>0)_log.LogInformation("Delivered {Count} credit webhook(s).",done);}
            catch(Exception ex){_log.LogError(ex,"Credit webhook delivery failed.");await ExpiryNotificationService.CronFailedAsync(_scopes.CreateScope(),"webhook delivery pass",ex).ConfigureAwait(false);}
            try{await Task.Delay(_interval,stoppingToken).ConfigureAwait(false);}catch(OperationCanceledException){break;}
        }
    }
}
