namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IFileImportProcessor
{
    /// <summary>
    /// Processes the import directory; stoppingToken cancels the run.
    /// </summary>
    Task ProcessImportDirectory(CancellationToken stoppingToken);
}
