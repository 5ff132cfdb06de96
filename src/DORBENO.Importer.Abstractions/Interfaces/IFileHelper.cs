namespace DORBENO.Importer.Abstractions.Interfaces;

/// <summary>
/// Directory and path helpers; logContext only labels the log entries written.
/// </summary>
public interface IFileHelper
{
    void EnsureDirectoryExists(string directoryPath, string logContext);
    string GetUniqueDestinationPath(string basePath);
}
