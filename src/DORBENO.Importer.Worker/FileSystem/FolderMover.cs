/*
 * Moves whole folders out of the import tree, either to an error location for rejected folders or
 * to a backup location for processed ones. Both paths keep the folder's position relative to the
 * configured import directory under the target base. They create the parent directory and take a
 * unique destination path from the file helper before calling Directory.Move. Failures are caught
 * and logged with a context label, so callers get neither an exception nor a result.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using Serilog;
using Serilog.Context;

namespace DORBENO.Importer.Worker.FileSystem;

public class FolderMover : IFolderMover
{
    private ILogger _logger;
    private readonly string _importDir;
    private readonly string _errorDir;
    private readonly IFileHelper _fileHelper;

    public FolderMover(ILogger logger, IGeneralImportSettingsProvider settingsProvider, IFileHelper fileHelper)
    {
        _logger = logger;
        _importDir = settingsProvider.Settings.ImportDirs;
        _errorDir = settingsProvider.Settings.CopyErrorLocation;
        _fileHelper = fileHelper;
    }

    /// <summary>
    /// A non-null errorLocation replaces the configured error directory for this call only.
    /// </summary>
    public void MoveInvalidFolderToError(string folderPath, string? errorLocation = null)
    {
        var targetBase = errorLocation ?? _errorDir;

        // A blank or missing source only logs a warning; nothing is moved or created.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            using (LogContext.PushProperty("LogContext", nameof(FolderMover)))
            {
                _logger.Warning("Invalid or non-existent folder path: {FolderPath}", folderPath);
            }
            return;
        }

        try
        {
            // Example: with import dir /in, folder /in/a/b and error dir /err, the target is
            // /err/a/b, or the variant the file helper returns for it.
            string destinationPath = BuildUniqueDestinationPath(folderPath, targetBase);

            Directory.Move(folderPath, destinationPath);
            using (LogContext.PushProperty("LogContext", nameof(FolderMover)))
            {
                _logger.Warning("Moved unsupported folder {FolderPath} to error location: {Destination}", folderPath, destinationPath);
            }
        }
        catch (IOException ioEx)
        {
            // The specific exception types are caught before the general one, so the logged
            // context separates IO failures from permission failures.
            LogMoveError(ioEx, folderPath, "Error Folder (IO Error)");
        }
        catch (UnauthorizedAccessException authEx)
        {
            LogMoveError(authEx, folderPath, "Error Folder (Permission Denied)");
        }
        catch (Exception ex)
        {
            LogMoveError(ex, folderPath, "Error Folder (General)");
        }
    }

    /// <summary>
    /// Follows the same flow as MoveInvalidFolderToError, but the backup target is required and
    /// success is logged at Information level.
    /// </summary>
    public void MoveProcessedFolder(string folderPath, string backupLocation)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            _logger.Warning("Invalid or non-existent folder path: {FolderPath}", folderPath);
            return;
        }

        try
        {
            string destinationPath = BuildUniqueDestinationPath(folderPath, backupLocation);
            Directory.Move(folderPath, destinationPath);
            using (LogContext.PushProperty("LogContext", nameof(FolderMover)))
            {
                _logger.Information("Moved processed folder {FolderPath} to backup location: {DestinationPath}", folderPath, destinationPath);
            }
        }
        catch (IOException ioEx)
        {
            LogMoveError(ioEx, folderPath, "Processed Folder (IO Error)");
        }
        catch (UnauthorizedAccessException authEx)
        {
            LogMoveError(authEx, folderPath, "Processed Folder (Permission Denied)");
        }
        catch (Exception ex)
        {
            LogMoveError(ex, folderPath, "Processed Folder (General Error)");
        }
    }

    private string BuildUniqueDestinationPath(string sourceFolderPath, string targetBasePath)
    {
        // Measuring against ImportDirs makes the destination mirror the folder's position beneath
        // the import directory.
        var relativePath = Path.GetRelativePath(_importDir, sourceFolderPath);
        var destinationPath = Path.Combine(targetBasePath, relativePath);
        // Directory.Move does not create missing parent directories, so the parent is ensured
        // before the move.
        _fileHelper.EnsureDirectoryExists(Path.GetDirectoryName(destinationPath)!, "DestinationFolder");
        return _fileHelper.GetUniqueDestinationPath(destinationPath);
    }

    private void LogMoveError(Exception ex, string folderPath, string context)
    {
        using (LogContext.PushProperty("LogContext", nameof(FolderMover)))
        {
            _logger.Error(ex, "Failed moving folder {FolderPath} - {Context}", folderPath, context);
        }
    }
}
