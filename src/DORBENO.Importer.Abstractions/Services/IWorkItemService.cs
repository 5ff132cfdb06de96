using DORBENO.Core.Models.Request;

namespace DORBENO.Importer.Abstractions.Services;

public interface IWorkItemService
{
    /// <summary>
    /// Failures surface as exceptions, which WorkItemProcessor catches before moving the files to
    /// error.
    /// </summary>
    Task CreateWorkItem(CreateWorkItemRequest request, string userName);
}
