namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IXmlParser
{
    /// <summary>
    /// Returns a new dictionary: the given sections and fields plus those of the XML file.
    /// With overwrite the file's values replace those already there, otherwise they only add.
    /// </summary>
    Dictionary<string, Dictionary<string, string>> ParseAndUpdateXml(
        string xmlFilePath,
        Dictionary<string, Dictionary<string, string>> xmlData,
        bool overwrite = false);
}
