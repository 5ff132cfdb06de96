/*
 * Renders a list of file and message pairs as an A4 PDF error report and returns the PDF bytes as
 * a Base64 string. A bold header is drawn first, followed by one 16-point row per error. A new
 * page starts whenever the next row would pass the bottom of the client area.
 */
using DORBENO.Importer.Abstractions.FileSystem;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace DORBENO.Importer.Worker.Extensions;

public class ErrorReportPdfPageGenerator : IPdfPageGenerator<List<(string file, string message)>>
{
    public string Generate(List<(string file, string message)> errors)
    {
        using var document = new PdfDocument();
        document.PageSettings.Size = PdfPageSize.A4;

        var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        var textFont = new PdfStandardFont(PdfFontFamily.Helvetica, 11);

        const float margin = 10f;
        const float lineHeight = 16f;
        float y = margin;

        PdfPage page = document.Pages.Add();
        PdfGraphics graphics = page.Graphics;

        graphics.DrawString("❌ Error Report", headerFont, PdfBrushes.DarkRed, new Syncfusion.Drawing.PointF(margin, y));
        y += 25f;

        foreach (var (file, message) in errors)
        {
            // A row is drawn only if it ends inside the page's client height; otherwise a fresh
            // page is added and y returns to the 10-point top margin.
            if (y > page.GetClientSize().Height - lineHeight)
            {
                page = document.Pages.Add();
                graphics = page.Graphics;
                y = margin;
            }

            var line = $"File: {file} | Reason: {message}";
            graphics.DrawString(line, textFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(margin, y));
            y += lineHeight;
        }
        // The document is saved into memory before it is closed, and the bytes are read
        // afterwards, so the returned string holds the complete PDF.
        using var stream = new MemoryStream();
        document.Save(stream);
        document.Close(true);
        return Convert.ToBase64String(stream.ToArray());
    }
}
