/*
 * Deletes old files from an archive directory tree and then removes the directories left empty. A
 * file counts as expired when its UTC last write time is at or before now minus the configured
 * CopyLife days. CleanupAsync runs the file pass first so that directories emptied by it are
 * removed in the same call. Both passes stop at the next item once cancellation is requested, and
 * they log per-item failures without stopping.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using Serilog;
using Serilog.Context;

namespace DORBENO.Importer.Worker.FileSystem;

public class FileCleaner : IFileCleaner
{
    private readonly int _copyLifeDays;
    private readonly ILogger _logger;

    public FileCleaner(IGeneralImportSettingsProvider settingsProvider, ILogger logger)
    {
        _copyLifeDays = settingsProvider.Settings.CopyLife;
        _logger = logger;
    }

    public async Task CleanupAsync(string archivePath, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(archivePath))
        {
            _logger.Warning("Archive directory does not exist: {ArchivePath}", archivePath);
            return;
        }
        await CleanupExpiredFilesAsync(archivePath, cancellationToken);
        CleanupEmptyDirectories(archivePath, cancellationToken);
    }

    private async Task CleanupExpiredFilesAsync(string archivePath, CancellationToken cancellationToken)
    {
        // With CopyLife 30, a file last written 30 or more days ago is deleted. With CopyLife 0,
        // every file written up to now qualifies.
        var cutoffDate = DateTime.UtcNow.AddDays(-_copyLifeDays);
        // The enumeration is lazy and covers all subdirectories, so files are deleted while the
        // walk is still in progress.
        var files = Directory.EnumerateFiles(archivePath, "*", SearchOption.AllDirectories);

        foreach (var file in files)
        {
            if (CheckCancellation(cancellationToken))
            {
                _logger.Information("File cleanup was canceled.");
                break;
            }

            // A failure on one file, such as a lock or missing permission, is logged, and the loop
            // moves on to the next file.
            try
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.LastWriteTimeUtc <= cutoffDate)
                {
                    fileInfo.Delete();
                    using (LogContext.PushProperty("LogContext", nameof(CleanupExpiredFilesAsync)))
                    {
                        _logger.Information("Deleted expired file: {File}", file);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                using (LogContext.PushProperty("LogContext", nameof(CleanupExpiredFilesAsync)))
                {
                    _logger.Error(ex, "Error deleting file: {File}", file);
                    continue;
                }
            }
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Recurses depth-first, so a child emptied by its own cleanup is removed before its parent is
    /// tested, and a parent holding only empty subdirectories is deleted too. Only subdirectories
    /// are removed; the directory passed in stays.
    /// </summary>
    private void CleanupEmptyDirectories(string directory, CancellationToken cancellationToken)
    {
        foreach (var subDirectory in Directory.GetDirectories(directory))
        {
            if (CheckCancellation(cancellationToken)) break;

            CleanupEmptyDirectories(subDirectory, cancellationToken);

            if (!Directory.EnumerateFileSystemEntries(subDirectory).Any())
            {
                try
                {
                    Directory.Delete(subDirectory);
                    _logger.Information("Deleted empty directory: {Directory}", subDirectory);
                }
                catch (Exception ex)
                {
                    using (LogContext.PushProperty("LogContext", nameof(CleanupEmptyDirectories)))
                    {
                        _logger.Error(ex, "Error deleting directory: {Directory}", subDirectory);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Logs the stop message each time it returns true, so both passes may log it during one
    /// cancelled cleanup.
    /// </summary>
    private bool CheckCancellation(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.Information("Cancellation requested. Stopping cleanup operation.");
            return true;
        }
        return false;
    }
}
