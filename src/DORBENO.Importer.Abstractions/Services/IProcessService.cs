using DORBENO.Core.DTO;

namespace DORBENO.Importer.Abstractions.Services;

/// <summary>
/// GetProcessByNameAndVersionAsync returns null when nothing matches; WorkItemProcessor then falls
/// back to process id 0.
/// </summary>
public interface IProcessService
{
    /// <summary>The valid processes grouped by process name, compared ignoring case.</summary>
    Task<Dictionary<string, List<ProcessDto>>> GetValidProcessesAsync();

    /// <summary>The process of that name and version; without a version the highest one.</summary>
    Task<ProcessDto?> GetProcessByNameAndVersionAsync(string processName, int? processVersion = null);
}
