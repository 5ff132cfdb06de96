using DORBENO.Core.DTO;

namespace DORBENO.Importer.Abstractions.Services;

/// <summary>
/// Keyed by cabinet id; WorkItemProcessor reloads this for every process folder.
/// </summary>
public interface IDocumentFieldService
{
    /// <summary>The document fields by cabinet id.</summary>
    Task<Dictionary<int, List<DocumentFieldDto>>> GetValidDocumentFieldsAsync();
}
