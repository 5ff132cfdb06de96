// Stand-in for the DORBENO platform's database access (DORBENO.DatabaseAccess): the importer's rule repository.
using DORBENO.Importer.Abstractions.DTO;

namespace DORBENO.DatabaseAccess.Interfaces.Importer;

public interface IProcessImportRuleRepository
{
    /// <summary>The import rules of the process, null when it has none.</summary>
    Task<ProcessImportRuleDto?> GetProcessImportRuleAsync(int processId);
}
