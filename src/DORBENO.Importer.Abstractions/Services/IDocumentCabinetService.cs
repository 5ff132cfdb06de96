namespace DORBENO.Importer.Abstractions.Services;

/// <summary>
/// A cabinet name that is not found yields id 0, not an exception.
/// </summary>
public interface IDocumentCabinetService
{
    /// <summary>The document cabinets: name to id.</summary>
    Task<Dictionary<string, int>> GetCabinetDataAsync();

    /// <summary>The id of the cabinet of that name, 0 when there is none.</summary>
    Task<int> GetCabinetIdByNameAsync(string cabinetName);
}
