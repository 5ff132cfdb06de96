namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IXmlValidator
{
    /// <param name="validationLevel">A name of <see cref="Enums.XmlValidationLevel"/>.</param>
    bool ValidateXml(string? xmlFilePath, string validationLevel);
}
