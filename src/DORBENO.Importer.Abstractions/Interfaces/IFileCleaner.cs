namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IFileCleaner
{
    /// <summary>
    /// Asynchronous cleanup of the given archive path, cancellable through the token.
    /// </summary>
    Task CleanupAsync(string archivePath, CancellationToken cancellationToken);
}
