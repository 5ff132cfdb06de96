/*
 * Converts an .xls or .xlsx workbook into a PDF file with Syncfusion XlsIO. The workbook is opened
 * from a read-only stream on the input path, rendered by XlsIORenderer into a PdfDocument, and
 * saved to the output path, replacing any file already there.
 */
using System.Runtime.CompilerServices;
using DORBENO.Importer.Abstractions.Enums;
using DORBENO.Importer.Abstractions.FileSystem;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;
using Syncfusion.XlsIORenderer;

namespace DORBENO.Importer.Worker.Conversion;

public class ExcelFileConverter : IFileConverter
{
    /// <summary>
    /// Holds lowercase enum names without a leading dot, and the ignore-case comparer also accepts
    /// forms such as "XLSX".
    /// </summary>
    private static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        SupportedExtension.xls.ToString().ToLowerInvariant(),
        SupportedExtension.xlsx.ToString().ToLowerInvariant(),
    };

    public bool CanConvert(string extension) => Extensions.Contains(extension);

    public async Task ConvertAsync(string inputPath, string outputPath, CancellationToken cancellationToken)
    {
        using var excelEngine = new ExcelEngine();
        IApplication application = excelEngine.Excel;
        application.DefaultVersion = ExcelVersion.Xlsx;

        using var excelStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read);
        var workbook = application.Workbooks.Open(excelStream);

        //Initialize XlsIO renderer
        XlsIORenderer renderer = new XlsIORenderer();

        //Convert Excel document to PDF 
        PdfDocument pdfDocument = renderer.ConvertToPDF(workbook);
        using var pdfStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        pdfDocument.Save(pdfStream);
        pdfDocument.Close(true);

        // All the work above runs synchronously, so the returned task is already complete when the
        // method returns.
        await Task.CompletedTask;
    }
}
