/*
 * Two levels passed to IXmlValidator by name; Strict adds a check of section names.
 */
namespace DORBENO.Importer.Abstractions.Enums;

public enum XmlValidationLevel
{
    Required,
    Strict
}
