namespace DORBENO.Importer.Abstractions.Interfaces;

public interface IDocumentValidator
{
    /// <summary>
    /// A false result sends the whole file group to the error folder in WorkItemProcessor.
    /// </summary>
    bool ValidatePdf(string pdfFilePath);
}
