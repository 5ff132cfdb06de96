/*
 * Runs as a hosted background loop that performs one import cycle, then waits for the configured
 * pause, until the host asks it to stop. Each cycle sets a fresh correlation id, opens a new DI
 * scope, clears the copy location and then processes the import directory. Failures inside a cycle
 * are logged and swallowed, so one failed cycle does not end the loop.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using DORBENO.Importer.Worker.Extensions;
using Microsoft.Extensions.Hosting;

namespace DORBENO.Importer.Worker.Workers;

public class FileImportWorker : BackgroundService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ILogger _logService;
    private readonly IGeneralImportSettingsProvider _settingsProvider;


    public FileImportWorker(IGeneralImportSettingsProvider settingsProvider, 
                                IServiceScopeFactory serviceScopeFactory, 
                                ILogger logService)
    {
        _settingsProvider = settingsProvider;
        _serviceScopeFactory = serviceScopeFactory;
        _logService = logService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var loggerContext = LogContext.PushProperty("LogContext", nameof(ExecuteAsync));

        _logService.Information("FileImportWorker started.");

        while (!stoppingToken.IsCancellationRequested)
        {
            await RunImportCycleAsync(stoppingToken);

            _logService.Information("Import Cycle in progress. Next run in {PauseTimeMinutes} minutes.", _settingsProvider.Settings.PauseTimeMinutes);

            // PauseTimeMinutes is read on every iteration, so a value stored through the provider
            // applies to the next pause; the token lets the wait end early when the host stops.
            await Task.Delay(TimeSpan.FromMinutes(_settingsProvider.Settings.PauseTimeMinutes), stoppingToken); // Pause between runs
        }

        _logService.Information("FileImportWorker stopped.");
    }

    private async Task RunImportCycleAsync(CancellationToken stoppingToken)
    {
        try
        {
            CorrelationIdEnricher.SetCorrelationId(Guid.NewGuid().ToString());
            // A new scope per cycle gives the cleaner and the processor fresh scoped services,
            // which are disposed when the cycle ends.
            using var scope = _serviceScopeFactory.CreateScope();
            var importProcessor = scope.ServiceProvider.GetRequiredService<IFileImportProcessor>();
            {
                // The inner braces limit this log property to the start message, so it is removed
                // before cleanup and processing run.
                using var loggerContext = LogContext.PushProperty("LogContext", nameof(RunImportCycleAsync));
                _logService.Information("Starting import cycle.");
            }

            // Cleanup is awaited in full before processing starts in the same cycle.
            await scope.ServiceProvider.GetRequiredService<IFileCleaner>().CleanupAsync(_settingsProvider.Settings.CopyLocation, stoppingToken);
            await importProcessor.ProcessImportDirectory(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            using var loggerContext = LogContext.PushProperty("LogContext", nameof(RunImportCycleAsync));
            // Cancellation is only a warning, and the while condition then ends the loop once
            // stopping was requested.
            _logService.Warning("Import operation was canceled.");
        }
        catch (Exception ex)
        {
            using var loggerContext = LogContext.PushProperty("LogContext", nameof(RunImportCycleAsync));

            // After any other failure the loop goes on to the pause and the next cycle.
            _logService.Error(ex, "Unexpected error occurred during import cycle.");
        }
    }
}
