// Stand-in for DORBENO.Core.Enums of the DORBENO platform: only the members the importer uses.
namespace DORBENO.Core.Enums;

public enum FieldInstanceType
{
    String,
    Boolean,
    Number
}

public enum ATDocumentFieldType
{
    String,
    Boolean,
    Integer,
    Decimal,
    DateTime
}
