using DORBENO.Core.DTO;

namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IWorkItemProcessor
{
    /// <summary>
    /// A null processInfo skips the work item subfolders; only the folder's own file groups are
    /// processed.
    /// </summary>
    Task ProcessingFolderFiles(string processFolderPath, List<ProcessDto> processInfo, CancellationToken stoppingToken);
}
