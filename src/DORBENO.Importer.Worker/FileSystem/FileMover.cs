/*
 * Moves files out of the import tree: files whose extension is not allowed and failed batches go
 * to the error location, and processed files go to a given destination. Each move keeps the file's
 * path relative to the import directory and picks a free file name first, so no existing file is
 * overwritten. Settings are read once in the constructor, and directories come from the injected
 * helper. Per-file failures are logged rather than thrown, so one bad file does not stop the rest.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using Serilog;
using Serilog.Context;

namespace DORBENO.Importer.Worker.FileSystem;

public class FileMover : IFileMover
{
    private readonly ILogger _logService;
    private readonly string _importDirectory;
    private readonly string _copyErrorLocation;
    private readonly IFileHelper _fileHelper;
    /// <summary>
    /// Holds the configured extensions, compared without a leading dot and ignoring case, so an
    /// entry like "pdf" matches report.PDF.
    /// </summary>
    private readonly HashSet<string> _allowedDocTypes;

    public FileMover(ILogger logService, 
        IGeneralImportSettingsProvider settingsProvider, 
        IFileHelper fileHelper)
    {
        _logService = logService;
        _fileHelper = fileHelper;
        var config = settingsProvider.Settings;

        _importDirectory = config.ImportDirs;
        _allowedDocTypes = settingsProvider.Settings.AllowedExtensions.ToHashSet() ?? new HashSet<string>();
        _copyErrorLocation = config.CopyErrorLocation;
        
    }

    /// <summary>
    /// Scans only the folder's top level and moves nothing; every result carries the same fixed
    /// reason.
    /// </summary>
    public IReadOnlyList<(string Path, string Reason)> GetUnsupportedFilesFor(string folderPath)
    {
        var unsupportedFiles = GetUnsupportedFiles(folderPath, SearchOption.TopDirectoryOnly);
        return unsupportedFiles
            .Select(x => (x.File, "Unsupported extension or invalid name"))
            .ToList();
    }

    /// <summary>
    /// Each unsupported file lands under the error location at its path relative to the import
    /// directory, so subfolders are rebuilt there. A failed file is logged and the loop goes on,
    /// while the outer catch logs failures of the scan itself.
    /// </summary>
    public void MoveInvalidFilesToError(string folderPath, SearchOption searchOption = SearchOption.TopDirectoryOnly)
    {
        using (LogContext.PushProperty("LogContext", nameof(FileMover)))
        {
            try
            {
                var unsupportedFiles = GetUnsupportedFiles(folderPath, searchOption);

                foreach (var (source, rel) in unsupportedFiles)
                {
                    try
                    {
                        var destinationFilePath = Path.Combine(_copyErrorLocation, rel);
                        var destinationDir = Path.GetDirectoryName(destinationFilePath);
                         // Throws ApplicationException on failure, which the per-file catch logs
                         // before moving to the next file.
                         _fileHelper.EnsureDirectoryExists(destinationDir, "InvalidFiles");

                        // Ensure unique file name if already exists
                        var uniqueDestPath = GetUniqueFilePath(destinationFilePath);

                        File.Move(source, uniqueDestPath);
                        _logService.Warning("Moved unsupported file {Source} to {Destination}", source, uniqueDestPath);
                    }
                    catch (Exception ex)
                    {
                        _logService.Error(ex, "Failed to move file {SourceFilePath} to error folder.", source);
                    }
                }
            }
            catch (Exception ex)
            {   
                _logService.Error(ex, "Error while moving invalid files from {FolderPath} to error folder.", folderPath);
            }
        }
    }

    /// <summary>
    /// Groups files by their directory relative to the import directory, and moves each group into
    /// the matching folder under the error location.
    /// </summary>
    public void MoveFilesToError(List<string> sourceFilePaths)
    {
        if (sourceFilePaths == null || sourceFilePaths.Count == 0)
            return;

        using (LogContext.PushProperty("LogContext", nameof(MoveFilesToError)))
        {
            var groupedFiles = sourceFilePaths
                .GroupBy(file => Path.GetDirectoryName(Path.GetRelativePath(_importDirectory, file)));

            foreach (var group in groupedFiles)
            {
                var relativeDir = group.Key ?? string.Empty;
                var destLocation = Path.Combine(_copyErrorLocation, relativeDir);
                var segments = relativeDir.Split(
                    new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }
                );

                // Nested groups get a fresh folder when theirs already exists. A relative dir
                // "batchA/sub" has two segments, so an existing error/batchA/sub becomes
                // error/batchA/sub_<timestamp>. A single-segment group or a root group, whose
                // empty key splits into one segment, merges into the existing folder and relies on
                // per-file renaming.
                if (segments.Length >= 2)
                {
                    destLocation = _fileHelper.GetUniqueDestinationPath(destLocation);
                }

                // This call sits outside the per-file try, so a failure here ends the whole call
                // with an exception.
                _fileHelper.EnsureDirectoryExists(destLocation, "ErrorFilesBatchMove");

                foreach (var file in group)
                {
                    try
                    {
                        var destFile = Path.Combine(destLocation, Path.GetFileName(file));
                        destFile = GetUniqueFilePath(destFile);
                        File.Move(file, destFile);
                        _logService.Warning("Moved unsupported file {Source} to error folder: {Destination}", file, destFile);
                    }
                    catch (Exception ex)
                    {
                        _logService.Error(ex, "Failed to move file {SourceFilePath} to error folder.", file);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the file's path relative to the import directory under destinationPath. Blank paths
    /// or a missing source only log a warning, and every other failure, including the thrown
    /// exception below, is logged and swallowed.
    /// </summary>
    public void MoveFileToProcessed(string sourceFilePath, string destinationPath)
    {
        using (LogContext.PushProperty("LogContext", nameof(FileMover)))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceFilePath) ||
                    string.IsNullOrWhiteSpace(destinationPath))
                {
                    _logService.Warning("Invalid source or destination path: {SourceFilePath}, {DestinationPath}",
                        sourceFilePath, destinationPath);
                    return;
                }

                if (!File.Exists(sourceFilePath))
                {
                    _logService.Warning("Source file does not exist: {SourceFilePath}", sourceFilePath);
                    return;
                }

                // Preserve the relative path of the source file.
                var relativePath = Path.GetRelativePath(_importDirectory, sourceFilePath);
                string destinationFilePath = Path.Combine(destinationPath, relativePath);
                string destinationDirectory = Path.GetDirectoryName(destinationFilePath)
                    ?? throw new InvalidOperationException(
                        $"Could not determine directory for path: {destinationPath}");

                _fileHelper.EnsureDirectoryExists(destinationDirectory, "ProcessedFiles");

                destinationFilePath = GetUniqueFilePath(destinationFilePath);
                File.Move(sourceFilePath, destinationFilePath);

                _logService.Information("Moved processed file {SourceFilePath} to processed folder: {DestinationFilePath}", sourceFilePath, destinationFilePath);
            }
            catch (Exception ex)
            {
                _logService.Error(ex, "Failed to move processed file {SourceFilePath} to processed folder.", sourceFilePath);
            }
        }
    }

    /// <summary>
    /// If the name is taken, appends a second-resolution UTC timestamp and then a counter:
    /// report.pdf becomes report_&lt;ts&gt;.pdf, and if that exists report_&lt;ts&gt;_1.pdf, then
    /// _2 and so on.
    /// </summary>
    private string GetUniqueFilePath(string destinationFilePath)
    {
        if (!File.Exists(destinationFilePath))
            return destinationFilePath;

        var directory = Path.GetDirectoryName(destinationFilePath);
        var fileName = Path.GetFileNameWithoutExtension(destinationFilePath);
        var extension = Path.GetExtension(destinationFilePath);
        var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");

        var uniquePath = Path.Combine(directory, $"{fileName}_{timestamp}{extension}");
        for (var counter = 1; File.Exists(uniquePath); counter++)
            uniquePath = Path.Combine(directory, $"{fileName}_{timestamp}_{counter}{extension}");

        return uniquePath;
    }

    private List<(string File, string RelativePath)> GetUnsupportedFiles(string folderPath, SearchOption searchOption)
    {
        var filesToMove = new List<(string, string)>();

        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            _logService.Warning("Invalid or non-existent folder path: {FolderPath}", folderPath);
            return filesToMove;
        }

        // Lists every file at once, including subfolders only when searchOption is AllDirectories;
        // an invalid folder instead yields an empty list with a warning.
        var files = Directory.GetFiles(folderPath, "*", searchOption);

        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            // Strips the dot so the value matches the configured extensions, and a file with no
            // extension gives an empty string. A file named done.txt is skipped whatever its
            // extension.
            var extension = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();

            // Skip allowed files
            if (fileName.Equals("done.txt", StringComparison.OrdinalIgnoreCase) ||
                _allowedDocTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
                continue;

            // Define destination path
            var relativePath = Path.GetRelativePath(_importDirectory, file);

            filesToMove.Add((file, relativePath));

            _logService.Warning("File {FileName} is not supported.", fileName);
        }
        return filesToMove;
    }
}
