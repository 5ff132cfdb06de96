/*
 * Carries one list of strings, which starts empty rather than null.
 */
namespace DORBENO.Importer.Abstractions.DTO;

public class ProcessImportRuleDto
{
    public List<string> DoNotConvert { get; set; } = new();
}
