// Stand-in for Syncfusion's DocIO, XlsIO and Presentation libraries and their PDF renderers: only the members
// the importer calls. A document is read whole when it is opened; LibreOffice renders it to PDF
// (soffice --headless --convert-to pdf, with a profile of its own per call since conversions run in parallel).
using System.Diagnostics;
using Syncfusion.Office;
using Syncfusion.Pdf;

namespace Syncfusion.Office
{
    internal sealed class OfficeFile
    {
        private static readonly byte[] ZipSignature = { 0x50, 0x4B, 0x03, 0x04 };
        private static readonly byte[] OleSignature = { 0xD0, 0xCF, 0x11, 0xE0 };

        private readonly byte[] _content;
        private readonly string _extension;

        private OfficeFile(byte[] content, string extension) => (_content, _extension) = (content, extension);

        /// <summary>Reads a document; as the Syncfusion libraries do, it refuses content of another format than its name says.</summary>
        public static OfficeFile Read(Stream stream)
        {
            var extension = stream is FileStream file ? Path.GetExtension(file.Name).ToLowerInvariant() : string.Empty;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var content = memory.ToArray();

            // Office Open XML files are zip packages, the binary Office formats OLE compound files.
            var signature = extension is ".doc" or ".dot" or ".xls" ? OleSignature
                : extension.EndsWith('x') || extension.EndsWith('m') ? ZipSignature
                : null;
            if (signature is not null && !content.AsSpan().StartsWith(signature))
                throw new InvalidDataException($"The content is no valid {extension} document.");

            return new OfficeFile(content, extension);
        }

        public PdfDocument ToPdf()
        {
            var folder = Directory.CreateTempSubdirectory("soffice-");
            try
            {
                var input = Path.Combine(folder.FullName, "document" + _extension);
                File.WriteAllBytes(input, _content);

                var startInfo = new ProcessStartInfo("soffice")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                foreach (var argument in new[] { $"-env:UserInstallation=file://{folder.FullName}/profile", "--headless",
                             "--convert-to", "pdf", "--outdir", folder.FullName, input })
                    startInfo.ArgumentList.Add(argument);

                using var process = Process.Start(startInfo)!;
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                var pdf = Path.ChangeExtension(input, ".pdf");
                if (!File.Exists(pdf))
                    throw new InvalidOperationException($"LibreOffice could not convert the document: {output.Result} {error}");
                return new PdfDocument(File.ReadAllBytes(pdf));
            }
            finally
            {
                folder.Delete(true);
            }
        }
    }
}

namespace Syncfusion.DocIO
{
    public enum FormatType
    {
        Automatic
    }
}

namespace Syncfusion.DocIO.DLS
{
    public class WordDocument : IDisposable
    {
        /// <summary>
        /// The FormatType argument is ignored, and the format comes only from a FileStream's file
        /// name, so other streams pass unchecked; Syncfusion's FormatType.Automatic detects the
        /// format from the content.
        /// </summary>
        public WordDocument(Stream stream, Syncfusion.DocIO.FormatType type) => File = OfficeFile.Read(stream);

        internal OfficeFile File { get; }

        /// <summary>
        /// Empty here, while Syncfusion's Close releases the document's resources.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }
}

namespace Syncfusion.DocIORenderer
{
    public class DocIORenderer : IDisposable
    {
        public PdfDocument ConvertToPDF(Syncfusion.DocIO.DLS.WordDocument document) => document.File.ToPdf();

        public void Dispose() { }
    }
}

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion
    {
        Xlsx
    }

    public interface IApplication
    {
        ExcelVersion DefaultVersion { get; set; }
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook Open(Stream stream);
    }

    public interface IWorkbook
    {
    }

    public class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new Application();

        /// <summary>
        /// Empty here, while disposing Syncfusion's ExcelEngine releases the engine and the
        /// workbooks it opened.
        /// </summary>
        public void Dispose() { }
    }

    internal sealed class Application : IApplication, IWorkbooks
    {
        public ExcelVersion DefaultVersion { get; set; }

        public IWorkbooks Workbooks => this;

        public IWorkbook Open(Stream stream) => new Workbook(OfficeFile.Read(stream));
    }

    internal sealed record Workbook(OfficeFile File) : IWorkbook;
}

namespace Syncfusion.XlsIORenderer
{
    public class XlsIORenderer
    {
        public PdfDocument ConvertToPDF(Syncfusion.XlsIO.IWorkbook workbook) => ((Syncfusion.XlsIO.Workbook)workbook).File.ToPdf();
    }
}

namespace Syncfusion.Presentation
{
    public interface IPresentation : IDisposable
    {
    }

    public static class Presentation
    {
        public static IPresentation Open(Stream stream) => new PresentationDocument(OfficeFile.Read(stream));
    }

    internal sealed record PresentationDocument(OfficeFile File) : IPresentation
    {
        public void Dispose() { }
    }
}

namespace Syncfusion.PresentationRenderer
{
    public static class PresentationToPdfConverter
    {
        public static PdfDocument Convert(Syncfusion.Presentation.IPresentation presentation) =>
            ((Syncfusion.Presentation.PresentationDocument)presentation).File.ToPdf();
    }
}
