// Stand-in for DORBENO.Core.Models.Request of the DORBENO platform: only the members the importer sets.
using DORBENO.Core.Enums;

namespace DORBENO.Core.Models.Request;

public class CreateWorkItemRequest
{
    public string WorkItemName { get; set; } = null!;
    public int ProcessId { get; set; }
    public CreateDocumentRequest[] Documents { get; set; } = [];
    public CreateFolderFieldValueRequest[] FolderFields { get; set; } = [];
}

public class CreateDocumentRequest
{
    public string DocumentName { get; set; } = null!;
    public int DocumentTemplateId { get; set; }
    public string? DocumentTemplateName { get; set; }
    /// <summary>The document's file, Base64-encoded.</summary>
    public string DocumentFile { get; set; } = null!;
    public UpdateDocumentFieldRequest[]? DocumentFields { get; set; }
    public int DisplayOrder { get; set; }
}

public class UpdateDocumentFieldRequest
{
    public string FieldName { get; set; } = null!;
    public ATDocumentFieldType FieldType { get; set; }
    public string FieldValue { get; set; } = null!;
}

public class CreateFolderFieldValueRequest
{
    public int FolderFieldId { get; set; }
    public string FolderFieldName { get; set; } = null!;
    public FieldInstanceType FolderFieldType { get; set; }
    public string FolderFieldValue { get; set; } = null!;
}
