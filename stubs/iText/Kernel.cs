// Stand-in for the iText kernel (iText.Kernel.Pdf, iText.Kernel.Exceptions): only the members the importer
// calls, reading the PDF with PdfSharpCore.
using iText.Kernel.Exceptions;
using PdfSharpCore.Pdf.IO;

namespace iText.Kernel.Exceptions
{
    public class BadPasswordException : Exception
    {
        public BadPasswordException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace iText.Kernel.Pdf
{
    public class PdfReader : IDisposable
    {
        internal Stream Stream { get; }

        public PdfReader(string filename) => Stream = File.OpenRead(filename);

        public void Dispose() => Stream.Dispose();
    }

    public class PdfDocument : IDisposable
    {
        private readonly PdfSharpCore.Pdf.PdfDocument _document;

        public PdfDocument(PdfReader reader)
        {
            try
            {
                _document = PdfSharpCore.Pdf.IO.PdfReader.Open(reader.Stream, PdfDocumentOpenMode.Import);
            }
            catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new BadPasswordException(ex.Message, ex);
            }
        }

        public int GetNumberOfPages() => _document.PageCount;

        public void Dispose() => _document.Dispose();
    }
}
