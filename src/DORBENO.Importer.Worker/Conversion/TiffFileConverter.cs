/*
 * Builds a PDF with one page per image frame: the input is loaded once as a PdfTiffImage, each
 * frame is made active in turn and drawn onto a newly added page, and the finished document is
 * then saved to the output path.
 */
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.FileSystem;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace DORBENO.Importer.Worker.Conversion;

public class TiffFileConverter : IFileConverter
{
    /// <summary>
    /// Bare enum names matched case-insensitively, so extensions are passed without a leading dot;
    /// GIF and BMP take the same frame-by-frame path as TIFF.
    /// </summary>
    private static readonly HashSet<string> Extensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            SupportedExtension.TIF.ToString().ToLowerInvariant(),
            SupportedExtension.TIFF.ToString().ToLowerInvariant(),
            SupportedExtension.GIF.ToString().ToLowerInvariant(),
            SupportedExtension.BMP.ToString().ToLowerInvariant()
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
        using var tiffStream = new FileStream(
            inputPath,
            FileMode.Open,
            FileAccess.Read);

        using var document = new PdfDocument();

        var tiffImage = new PdfTiffImage(tiffStream);

        int frameCount = tiffImage.FrameCount;

        for (int i = 0; i < frameCount; i++)
        {
            var page = document.Pages.Add();
            var size = page.GetClientSize();

            // Select which frame to draw
            tiffImage.ActiveFrame = i;

            // Width and height are both set to the page's client area, so each frame is stretched
            // to fill it whatever its own aspect ratio.
            page.Graphics.DrawImage(
                tiffImage,
                0,
                0,
                size.Width,
                size.Height);
        }

        using var pdfStream = new FileStream(
            outputPath,
            FileMode.Create,
            FileAccess.Write);

        // Save has to run before Close(true), which releases the document's resources.
        document.Save(pdfStream);
        document.Close(true);

        await Task.CompletedTask;
    }
}
