/*
 * Renders Word documents and plain text files to PDF: the input is loaded into a WordDocument,
 * converted by DocIORenderer into a PdfDocument, and that PDF is saved to the output path.
 */
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.FileSystem;
using Syncfusion.Pdf;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocIORenderer;

namespace DORBENO.Importer.Worker.Conversion;

public class WordFileConverter : IFileConverter
{
    private static readonly HashSet<string> Extensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            SupportedExtension.DOC.ToString().ToLowerInvariant(),
            SupportedExtension.DOCX.ToString().ToLowerInvariant(),
            SupportedExtension.DOCM.ToString().ToLowerInvariant(),
            SupportedExtension.DOT.ToString().ToLowerInvariant(),
            SupportedExtension.DOTX.ToString().ToLowerInvariant(),
            SupportedExtension.DOTM.ToString().ToLowerInvariant(),
            SupportedExtension.TXT.ToString().ToLowerInvariant()
        };

    public bool CanConvert(string extension)
    {
        return Extensions.Contains(extension);
    }

    public async Task ConvertAsync(
        string inputPath,
        string outputPath,
        CancellationToken cancellationToken)
    {
        using var docStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read);

        // FormatType.Automatic lets the library detect the format from the stream's content, so
        // one code path serves every listed extension, including TXT.
        using var wordDocument = new WordDocument(docStream, FormatType.Automatic);

        using var renderer = new DocIORenderer();

        // The returned PdfDocument is not held in a using declaration, so it is closed explicitly
        // once it has been saved below.
        PdfDocument pdfDocument = renderer.ConvertToPDF(wordDocument);

        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write);

        pdfDocument.Save(output);
        pdfDocument.Close(true);

        wordDocument.Close();

        await Task.CompletedTask;
    }
}
