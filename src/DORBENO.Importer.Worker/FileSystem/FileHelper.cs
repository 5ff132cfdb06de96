/*
 * Creates directories on demand with logging, and picks folder paths that do not collide with an
 * existing directory by appending a UTC timestamp.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using Serilog;
using Serilog.Context;

namespace DORBENO.Importer.Worker.FileSystem;

public class FileHelper : IFileHelper
{

    private readonly ILogger _logService;

    public FileHelper(ILogger logService)
    {
        _logService = logService;
    }
    /// <summary>
    /// Returns at once if the directory exists. Otherwise it creates it; any creation failure is
    /// logged and rethrown wrapped in an ApplicationException, so callers must catch it.
    /// </summary>
    public void EnsureDirectoryExists(string directoryPath, string logContext)
    {
        if (Directory.Exists(directoryPath))
            return;

        try
        {
            Directory.CreateDirectory(directoryPath);
            using (LogContext.PushProperty("LogContext", nameof(FileHelper)))
            {
                _logService.Information(
                    "Successfully created {LogContext} directory: {DirectoryPath}", logContext, directoryPath);
            }
        }
        catch (Exception ex)
        {
            using (LogContext.PushProperty("LogContext", nameof(FileHelper)))
            {
                _logService.Error(ex,
                    "Critical error: Unable to create {LogContext} directory at {DirectoryPath}", logContext, directoryPath);
            }
            throw new ApplicationException($"Failed to create directory: {directoryPath}", ex); 
        }
    }

    /// <summary>
    /// Recurses until the path is free: if the base exists it tries base_&lt;17-digit millisecond
    /// timestamp&gt;, and if that also exists it appends another timestamp to it.
    /// </summary>
    public string GetUniqueDestinationPath(string basePath)
    {
        return Directory.Exists(basePath)
            ? GetUniqueDestinationPath($"{basePath}_{GetTimestamp()}")
            : basePath;
    }

    private static string GetTimestamp() => DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
}
