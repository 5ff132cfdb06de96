/*
 * Checks a PDF on disk from the cheapest test to the costliest: it must exist, be non-empty, stay
 * within the size cap, and open with iText with at least one page. Each failure logs an error with
 * the path and returns false rather than throwing.
 */
using DORBENO.Importer.Abstractions.Interfaces;
using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;

namespace DORBENO.Importer.Worker.Validation;
public class DocumentValidator : IDocumentValidator
{
    private readonly ILogger _logService;
    private readonly long _maxAllowedSizeInBytes;
    public DocumentValidator(ILogger logService, IGeneralImportSettingsProvider settingsProvider)
    {
        _logService = logService;
        // The limit is read once here, so a later Set does not change it; for example, 10 MB gives
        // 10 * 1024 * 1024 = 10485760 bytes, and the L suffix keeps the product in long
        // arithmetic.
        _maxAllowedSizeInBytes = settingsProvider.Settings.MaxPdfSizeMB * 1024L * 1024L;
    }

    public bool ValidatePdf(string pdfFilePath)
    {
        using var loggerContext = LogContext.PushProperty("LogContext", nameof(DocumentValidator));
        if (!File.Exists(pdfFilePath))
        {
            _logService.Error("PDF file not found: {FilePath}", pdfFilePath);
            return false;
        }

        var fileInfo = new FileInfo(pdfFilePath);
        if (fileInfo.Length == 0)
        {
            _logService.Error("PDF file has zero length: {FilePath}", pdfFilePath);
            return false;
        }

        // A file exactly at the limit passes; only larger ones fail.
        if (fileInfo.Length > _maxAllowedSizeInBytes)
        {
            _logService.Error("PDF file size exceeds limit ({FileSize} bytes): {FilePath}", fileInfo.Length, pdfFilePath);
            return false;
        }

        try
        {
            // Opening parses the file structure, so a corrupt or non-PDF file throws here and is
            // caught below; the using declarations close the reader on every return path.
            using var reader = new PdfReader(pdfFilePath);
            using var pdfDocument = new PdfDocument(reader);
            if (pdfDocument.GetNumberOfPages() == 0)
            {
                _logService.Error("PDF file has no pages: {FilePath}", pdfFilePath);
                return false;
            }
        }
        catch (BadPasswordException)
        {
            // Password-protected files are reported apart from general parse failures.
            _logService.Error("PDF file is encrypted/protected: {FilePath}", pdfFilePath);
            return false;
        }
        catch (Exception ex)
        {
            _logService.Error(ex, "Exception while validating PDF file: {FilePath}", pdfFilePath);
            return false;
        }

        return true;
    }
}
