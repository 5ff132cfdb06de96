using DORBENO.Core.DTO;

namespace DORBENO.Importer.Abstractions.Services;

/// <summary>
/// Keyed by process id; WorkItemProcessor reloads this for every process folder.
/// </summary>
public interface IFolderFieldService
{
    /// <summary>The folder fields by process id.</summary>
    Task<Dictionary<int, List<FolderFieldDto>>> GetValidFolderFieldsAsync();
}
