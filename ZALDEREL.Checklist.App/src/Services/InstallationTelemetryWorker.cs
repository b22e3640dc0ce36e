/*
 * Runs a hosted background loop, only when online authentication is required. The loop asks the
 * telemetry coordinator to report, waits the configured local poll interval, and repeats until the
 * host stops.
 */
using Microsoft.Extensions.Hosting;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public sealed class InstallationTelemetryWorker : BackgroundService
{
    private readonly InstallationTelemetryCoordinator _coordinator;
    private readonly InstallationTelemetryOptions _options;
    private readonly ClientRuntimeOptions _runtime;

    public InstallationTelemetryWorker(
        InstallationTelemetryCoordinator coordinator,
        InstallationTelemetryOptions options,
        ClientRuntimeOptions runtime)
    {
        _coordinator = coordinator;
        _options = options;
        _runtime = runtime;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task.Run keeps the first report off the host's starting thread; with online
        // authentication off, the worker finishes at once.
        return _runtime.OnlineAuthenticationRequired
            ? Task.Run(() => RunAsync(stoppingToken), stoppingToken)
            : Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await _coordinator.TryReportAsync(stoppingToken)
                    .ConfigureAwait(false);
                // A stop during the delay throws OperationCanceledException, which the filter
                // below swallows only when stopping caused it; other exceptions escape and end the
                // loop.
                await Task.Delay(_options.LocalPollInterval, stoppingToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
            when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
