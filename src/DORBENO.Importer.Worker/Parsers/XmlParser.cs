using System.Xml;
using System.Xml.Linq;
using DORBENO.Importer.Abstractions.Interfaces;

namespace DORBENO.Importer.Worker.Parsers;

/// <summary>
/// Reads an import XML: the root's child elements are sections (PROCESS, FOLDER, DOCUMENT),
/// their child elements are fields, name to trimmed text.
/// </summary>
public class XmlParser : IXmlParser
{
    private readonly ILogger _logger;

    public XmlParser(ILogger logger)
    {
        _logger = logger;
    }

    public Dictionary<string, Dictionary<string, string>> ParseAndUpdateXml(
        string xmlFilePath,
        Dictionary<string, Dictionary<string, string>> xmlData,
        bool overwrite = false)
    {
        // A new dictionary: the data passed in is shared by all the work items of a process folder.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (sectionName, fields) in xmlData)
            result[sectionName] = new Dictionary<string, string>(fields);

        try
        {
            foreach (var section in XDocument.Load(xmlFilePath).Root!.Elements())
            {
                if (!result.TryGetValue(section.Name.LocalName, out var fields))
                    result[section.Name.LocalName] = fields = new Dictionary<string, string>();

                foreach (var field in section.Elements())
                {
                    if (overwrite || !fields.ContainsKey(field.Name.LocalName))
                        fields[field.Name.LocalName] = field.Value.Trim();
                }
            }
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
            using (LogContext.PushProperty("LogContext", nameof(XmlParser)))
            {
                _logger.Error(ex, "Failed to read XML file {XmlFilePath}; its data is not used.", xmlFilePath);
            }
        }

        return result;
    }
}
