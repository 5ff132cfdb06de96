// Stand-in for Syncfusion.Pdf: only the members the importer calls, writing the PDF with PdfSharpCore.
// As in Syncfusion, a page is drawn in its client area, inside the margins (40pt unless set).
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf;

public class PdfDocument : IDisposable
{
    private readonly PdfSharpCore.Pdf.PdfDocument _document = new();
    private readonly byte[]? _rendered;

    public PdfDocument() => Pages = new PdfPageCollection(_document, PageSettings);

    /// <summary>A PDF rendered elsewhere (by LibreOffice), saved as it is.</summary>
    internal PdfDocument(byte[] renderedPdf) : this() => _rendered = renderedPdf;

    public PdfPageSettings PageSettings { get; } = new();

    public PdfPageCollection Pages { get; }

    public void Save(Stream stream)
    {
        // A PDF from the converters is written exactly as rendered, so pages added to it through
        // Pages are dropped; Syncfusion saves them along with the converted pages.
        if (_rendered is not null)
        {
            stream.Write(_rendered);
            return;
        }
        foreach (var page in Pages.Added)
            page.Graphics.Finish();
        _document.Save(stream, false);
    }

    public void Close(bool completely) => Dispose();

    public void Dispose() => _document.Dispose();
}

public class PdfPageSettings
{
    public PdfMargins Margins { get; } = new();
    public float Width { get; set; } = PdfPageSize.A4.Width;
    public float Height { get; set; } = PdfPageSize.A4.Height;

    public SizeF Size
    {
        get => new(Width, Height);
        set => (Width, Height) = (value.Width, value.Height);
    }
}

public class PdfMargins
{
    public float Left { get; set; } = 40;
    public float Top { get; set; } = 40;
    public float Right { get; set; } = 40;
    public float Bottom { get; set; } = 40;

    public float All
    {
        set => Left = Top = Right = Bottom = value;
    }
}

public class PdfPageCollection
{
    private readonly PdfSharpCore.Pdf.PdfDocument _document;
    private readonly PdfPageSettings _settings;

    internal PdfPageCollection(PdfSharpCore.Pdf.PdfDocument document, PdfPageSettings settings) =>
        (_document, _settings) = (document, settings);

    internal List<PdfPage> Added { get; } = new();

    public PdfPage Add()
    {
        var page = _document.AddPage();
        page.Width = _settings.Width;
        page.Height = _settings.Height;
        var margins = _settings.Margins;
        var added = new PdfPage(new PdfGraphics(page, margins.Left, margins.Top),
            new SizeF(_settings.Width - margins.Left - margins.Right, _settings.Height - margins.Top - margins.Bottom));
        Added.Add(added);
        return added;
    }
}

public class PdfPage
{
    private readonly SizeF _clientSize;

    internal PdfPage(PdfGraphics graphics, SizeF clientSize) => (Graphics, _clientSize) = (graphics, clientSize);

    public PdfGraphics Graphics { get; }

    public SizeF GetClientSize() => _clientSize;
}
