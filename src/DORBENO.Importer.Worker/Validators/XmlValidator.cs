/*
 * Checks an import XML file in a fixed order: existence, well-formedness, at least one section
 * under the root, then the level's section rule. Names are compared in any letter case. Each
 * failed check is logged as a warning and gives false.
 */
using System.Xml;
using System.Xml.Linq;
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.Interfaces;

namespace DORBENO.Importer.Worker.Validators;

/// <summary>
/// Required: a well-formed XML whose root holds at least one section.
/// Strict: as Required, and every section is one the importer reads.
/// </summary>
public class XmlValidator : IXmlValidator
{
    private static readonly string[] KnownSections = { "PROCESS", "FOLDER", "DOCUMENT" };

    private readonly ILogger _logger;

    public XmlValidator(ILogger logger)
    {
        _logger = logger;
    }

    public bool ValidateXml(string? xmlFilePath, string validationLevel)
    {
        // The using var keeps the property for the whole method, so every warning below carries
        // LogContext XmlValidator.
        using var loggerContext = LogContext.PushProperty("LogContext", nameof(XmlValidator));

        if (string.IsNullOrWhiteSpace(xmlFilePath) || !File.Exists(xmlFilePath))
        {
            _logger.Warning("XML file not found: {XmlFilePath}", xmlFilePath);
            return false;
        }

        XDocument document;
        try
        {
            document = XDocument.Load(xmlFilePath);
        }
        catch (XmlException ex)
        {
            _logger.Warning("XML file {XmlFilePath} is not well-formed: {Reason}", xmlFilePath, ex.Message);
            return false;
        }

        var sections = document.Root!.Elements().Select(e => e.Name.LocalName).ToList();
        if (sections.Count == 0)
        {
            _logger.Warning("XML file {XmlFilePath} holds no section.", xmlFilePath);
            return false;
        }

        var unknownSections = sections.Where(s => !KnownSections.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
        // Enum.Parse is case-sensitive and throws ArgumentException for a name outside
        // XmlValidationLevel, such as "strict". It runs only after the earlier checks, so a
        // missing or malformed file returns false before the level is ever parsed.
        if (Enum.Parse<XmlValidationLevel>(validationLevel) == XmlValidationLevel.Strict && unknownSections.Any())
        {
            _logger.Warning("XML file {XmlFilePath} holds unknown sections: {Sections}", xmlFilePath, unknownSections);
            return false;
        }

        return true;
    }
}
