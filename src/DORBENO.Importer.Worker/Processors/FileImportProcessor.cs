/*
 * Runs one import pass over the configured import directory. It makes sure the import, error and
 * backup directories exist, moves invalid top-level files to the error area, and then hands work
 * to the work-item processor. Files at the root are started on a background task that is not
 * awaited. Each subfolder is treated as a process folder whose name must match a valid process:
 * unmatched folders are moved to the error location, and matched ones get a backup subfolder
 * before their files are processed. Subfolders run concurrently under a semaphore sized from the
 * CPU-percentage setting, and failures are logged rather than rethrown.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using DORBENO.Importer.Abstractions.Services;

namespace DORBENO.Importer.Worker.Processors
{
    public class FileImportProcessor : IFileImportProcessor
    {
        /// <summary>
        /// Root directory scanned on each pass; its immediate subfolders are treated as process
        /// folders.
        /// </summary>
        private readonly string _importDir;
        private readonly string _copyErrorLocation;
        private readonly string _backupLocation;
        private readonly IFileHelper _fileHelper;
        private readonly IFileMover _fileMover;
        private readonly IFolderMover _folderMover;
        private readonly IWorkItemProcessor _workItemProcessor;
        private readonly IProcessService _processService;
        private readonly ILogger _logService;
        private readonly int _maxDegreeOfParallelism;

        public FileImportProcessor(
            IGeneralImportSettingsProvider settingsProvider,
            IFileHelper fileHelper,
            IFileMover fileMover,
            IFolderMover folderMover,
            IWorkItemProcessor workItemProcessor,
            IProcessService processService,
            ILogger logService)
        {
            var settings = settingsProvider.Settings;

            _importDir = settings.ImportDirs;
            _copyErrorLocation = settings.CopyErrorLocation;
            _backupLocation = settings.CopyLocation;
            int selectedCpuPercent = settings.CpuUsageInPercent;
            int processorCount = Environment.ProcessorCount;
            // Scales the logical processor count by the configured percentage and rounds up, never
            // below 1. For example, 8 processors at 50% gives ceil(4.0) = 4, and 6 processors at
            // 10% gives ceil(0.6) = 1. A percentage of 0 or less also ends at 1.
            _maxDegreeOfParallelism = Math.Max(1, (int)Math.Ceiling(processorCount * (selectedCpuPercent / 100.0)));

            _fileHelper = fileHelper;
            _fileMover = fileMover;
            _folderMover = folderMover;
            _workItemProcessor = workItemProcessor;
            _processService = processService;
            _logService = logService;
        }

        public async Task ProcessImportDirectory(CancellationToken stoppingToken)
        {
            try
            {
                _logService.Information("Processing of import directory and file verification begins.");

                // Directories are ensured and root files validated before any processing starts,
                // so invalid files are already moved when the work-item processor scans the root.
                EnsureRequiredDirectoriesExist();
                ValidateFilesInRootDirectory();

                _logService.Information("Starting processing of root folder work items.");

                // Fire-and-forget: parallel but non-awaited
                _ = Task.Run(() => _workItemProcessor.ProcessingFolderFiles(_importDir, null!, stoppingToken), stoppingToken);

                // Runs alongside the root-folder task started above. Only process-folder work is
                // awaited, so this method can return while root files are still being processed.
                await ProcessProcessFoldersAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                using var loggerContext = LogContext.PushProperty("LogContext", nameof(ProcessImportDirectory));
                _logService.Error(ex, "Unexpected error occurred while processing import directory.");
            }
        }

        private void EnsureRequiredDirectoriesExist()
        {
            _fileHelper.EnsureDirectoryExists(_importDir, "ImportFolder");
            _fileHelper.EnsureDirectoryExists(_copyErrorLocation, "ErrorFolder");
            _fileHelper.EnsureDirectoryExists(_backupLocation, "CopyLocation");
        }

        private void ValidateFilesInRootDirectory()
        {
            _fileMover.MoveInvalidFilesToError(_importDir, SearchOption.TopDirectoryOnly);
        }

        private async Task ProcessProcessFoldersAsync(CancellationToken stoppingToken)
        {
            // Valid processes are loaded once and shared by every folder task, which look them up
            // by folder name.
            var validProcesses = await _processService.GetValidProcessesAsync();
            var processFolders = Directory.GetDirectories(_importDir);

            // An import directory with no subfolders ends the pass here; root files were already
            // handed off above.
            if (!processFolders.Any())
            {
                using var loggerContext = LogContext.PushProperty("LogContext", nameof(ProcessProcessFoldersAsync));
                _logService.Information("No process folders found in {ImportDir}.", _importDir);
                return;
            }

            // Uses one slot fewer than the computed parallelism, so the 8-processor, 50% example
            // runs 3 folders at once. A computed value of 1 still allows 1.
            using var semaphore = new SemaphoreSlim(Math.Max(1, _maxDegreeOfParallelism - 1));
            // Select starts every folder's lambda at once, and each then waits on the semaphore.
            // WaitAsync is given no token, so this wait is not cut short by stoppingToken.
            var tasks = processFolders.Select(async processFolder =>
            {
                await semaphore.WaitAsync();
                try
                {
                    _logService.Information("Processing folder: {ProcessFolder}", processFolder);

                    var processName = Path.GetFileName(processFolder);


                    // Check if process folder name corresponds to a valid process
                    if (!validProcesses.ContainsKey(processName))
                    {
                        using (LogContext.PushProperty("LogContext", nameof(ProcessProcessFoldersAsync)))
                        {
                            _logService.Warning("Invalid process folder detected: {ProcessName}. Moving to error location.", processName);
                        }
                        _folderMover.MoveInvalidFolderToError(processFolder, _copyErrorLocation);
                        // Returning here still runs the finally block, so the semaphore slot is
                        // released.
                        return;
                    }

                    ValidateProcessFolderFiles(processFolder);

                    var backupFolder = Path.Combine(_backupLocation, processName);
                    // Creates the per-process backup folder before processing, so it exists when
                    // the folder's files are handled.
                    _fileHelper.EnsureDirectoryExists(backupFolder, "BackupFolder");

                    // Awaiting keeps this folder's semaphore slot held until its processing
                    // finishes, and passes the matching process value from the dictionary.
                    await Task.Run(() => _workItemProcessor.ProcessingFolderFiles(processFolder, validProcesses[processName], stoppingToken), stoppingToken);
                }
                catch (Exception ex)
                {
                    using var loggerContext = LogContext.PushProperty("LogContext", nameof(ProcessProcessFoldersAsync));
                    // Errors are caught per folder, so one failing folder does not stop the others
                    // or fault the WhenAll.
                    _logService.Error(ex, $"Error processing folder '{processFolder}'.");
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
        }

        private void ValidateProcessFolderFiles(string processFolder)
        {
            _fileMover.MoveInvalidFilesToError(processFolder, SearchOption.TopDirectoryOnly);
        }
    }
}
