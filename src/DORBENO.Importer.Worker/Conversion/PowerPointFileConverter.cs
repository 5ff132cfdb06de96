/*
 * Converts a PowerPoint presentation to PDF: the input file is opened as a Presentation, rendered
 * by PresentationToPdfConverter into a PdfDocument, and saved to the output path, all
 * synchronously before the returned task completes.
 */
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.FileSystem;
using Syncfusion.Presentation;
using Syncfusion.Pdf;
using Syncfusion.PresentationRenderer;

namespace DORBENO.Importer.Worker.Conversion;

public class PowerPointFileConverter : IFileConverter
{
    /// <summary>
    /// Entries are bare enum names, so callers pass the extension without a leading dot; the
    /// case-insensitive comparer accepts any casing.
    /// </summary>
    private static readonly HashSet<string> Extensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            SupportedExtension.PPTX.ToString().ToLowerInvariant()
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
        using var fileStream = new FileStream(
            inputPath,
            FileMode.Open,
            FileAccess.Read);

        using var presentation = Presentation.Open(fileStream);
        using PdfDocument pdfDocument = PresentationToPdfConverter.Convert(presentation);
        // FileMode.Create overwrites any existing output file.
        using var pdfStream = new FileStream(
            outputPath,
            FileMode.Create,
            FileAccess.ReadWrite);

        pdfDocument.Save(pdfStream);

        await Task.CompletedTask;
    }
}
