// Stand-in for DORBENO.Core.DTO of the DORBENO platform: only the members the importer uses.
namespace DORBENO.Core.DTO;

public class ProcessDto
{
    public int ProcessID { get; set; }
    public string ProcessName { get; set; } = null!;
    public int ProcessVersion { get; set; }
    public int? DefaultDocTemplate { get; set; }
}

public class DocumentFieldDto
{
    public string FieldName { get; set; } = string.Empty;
    public string FieldDataType { get; set; } = string.Empty;
}

public class FolderFieldDto
{
    public int Id { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public int DataType { get; set; }
}
