/*
 * Wraps a single JPEG or PNG image in a one-page PDF whose page matches the image, with no
 * margins. The page size comes from the image's physical dimensions and is shrunk proportionally
 * by GetScaledPageSize when either side exceeds 2500. The image is drawn over the whole page, and
 * the document is saved to the output path.
 */
using System.Runtime.CompilerServices;
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.FileSystem;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace DORBENO.Importer.Worker.Conversion;

public class ImageFileConverter : IFileConverter
{
    private static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        SupportedExtension.jpg.ToString().ToLowerInvariant(),
        SupportedExtension.jpeg.ToString().ToLowerInvariant(),
        SupportedExtension.png.ToString().ToLowerInvariant(),
    };

    public bool CanConvert(string extension) => Extensions.Contains(extension);

    public async Task ConvertAsync(string inputPath, string outputPath, CancellationToken cancellationToken)
    {
        using var imageStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read);
        using var document = new PdfDocument();

        PdfImage image = PdfImage.FromStream(imageStream);
        SizeF originalSize = image.PhysicalDimension;

        // Limit max size if too large (to avoid huge PDF pages)
        var scaledPageSize = GetScaledPageSize(originalSize, maxDimension: 2500f);

        // Zero margins let the rectangle drawn from the origin cover the page exactly, edge to
        // edge.
        document.PageSettings.Margins.All = 0;
        document.PageSettings.Width = scaledPageSize.Width;
        document.PageSettings.Height = scaledPageSize.Height;

        var page = document.Pages.Add();
        page.Graphics.DrawImage(image, new RectangleF(PointF.Empty, scaledPageSize));

        using var pdfStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        document.Save(pdfStream);
        document.Close(true);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns the size unchanged when both sides fit. Otherwise both sides are multiplied by one
    /// factor, so the longer side becomes maxDimension and the aspect ratio is kept. Example: 5000
    /// x 2000 gives scale 0.5, which yields 2500 x 1000.
    /// </summary>
    private SizeF GetScaledPageSize(SizeF originalSize, float maxDimension)
    {
        float width = originalSize.Width;
        float height = originalSize.Height;

        if (width <= maxDimension && height <= maxDimension)
            return originalSize;

        float scale = maxDimension / Math.Max(width, height);
        return new SizeF(width * scale, height * scale);
    }
}
