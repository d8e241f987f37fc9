using Microsoft.Extensions.Hosting;

namespace Valvoria.IssuingService.Services;

/// <summary>Stops the built-in PostgreSQL when the host shuts down; starting is done before the host is built.</summary>
public sealed class EmbeddedPostgresLifetime(EmbeddedPostgresManager pg) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The manager has already logged a failed stop; shutdown goes on regardless.
        try { pg.Stop(); } catch { /* best effort */ }
        return Task.CompletedTask;
    }
}
