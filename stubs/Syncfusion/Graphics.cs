// Stand-in for Syncfusion.Pdf.Graphics: only the members the importer calls, drawing with PdfSharpCore;
// images are decoded with ImageSharp.
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using PointF = Syncfusion.Drawing.PointF;
using RectangleF = Syncfusion.Drawing.RectangleF;
using SizeF = Syncfusion.Drawing.SizeF;

namespace Syncfusion.Pdf.Graphics;

public class PdfGraphics
{
    private readonly PdfSharpCore.Pdf.PdfPage _page;
    private readonly float _left;
    private readonly float _top;
    private XGraphics? _graphics;

    internal PdfGraphics(PdfSharpCore.Pdf.PdfPage page, float left, float top) => (_page, _left, _top) = (page, left, top);

    private XGraphics Canvas
    {
        get
        {
            if (_graphics is null)
            {
                _graphics = XGraphics.FromPdfPage(_page);
                _graphics.TranslateTransform(_left, _top);
            }
            return _graphics;
        }
    }

    public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point) =>
        Canvas.DrawString(s, font.Font, brush.Brush, point.X, point.Y, XStringFormats.TopLeft);

    public void DrawImage(PdfImage image, RectangleF rectangle) =>
        DrawImage(image, rectangle.Location.X, rectangle.Location.Y, rectangle.Size.Width, rectangle.Size.Height);

    public void DrawImage(PdfImage image, float x, float y, float width, float height) =>
        Canvas.DrawImage(image.ToXImage(), x, y, width, height);

    internal void Finish()
    {
        _graphics?.Dispose();
        _graphics = null;
    }
}

public enum PdfFontFamily
{
    Helvetica
}

// The values are PdfSharpCore's XFontStyle ones.
public enum PdfFontStyle
{
    Regular = 0,
    Bold = 1
}

public abstract class PdfFont
{
    internal abstract XFont Font { get; }
}

/// <summary>
/// The family argument is ignored here; Syncfusion's PdfStandardFont draws the standard font the
/// family names.
/// </summary>
public class PdfStandardFont : PdfFont
{
    // PdfSharpCore draws with the machine's TrueType fonts: Helvetica's stand-in is DejaVu Sans.
    public PdfStandardFont(PdfFontFamily fontFamily, float size, PdfFontStyle style = PdfFontStyle.Regular) =>
        Font = new XFont("DejaVu Sans", size, (XFontStyle)style);

    internal override XFont Font { get; }
}

public class PdfBrush
{
    internal PdfBrush(XBrush brush) => Brush = brush;

    internal XBrush Brush { get; }
}

public static class PdfBrushes
{
    public static PdfBrush Black { get; } = new(XBrushes.Black);
    public static PdfBrush DarkRed { get; } = new(XBrushes.DarkRed);
}

public static class PdfPageSize
{
    public static readonly SizeF A4 = new(595, 842);
}

public class PdfImage
{
    private protected readonly Image<Rgba32> _image;
    private protected int _frame;

    private protected PdfImage(Stream stream) => _image = Image.Load<Rgba32>(stream);

    public static PdfImage FromStream(Stream stream) => new(stream);

    /// <summary>The image's size in points, from its resolution (96 dpi when it names none).</summary>
    public SizeF PhysicalDimension
    {
        get
        {
            var metadata = _image.Metadata;
            return new SizeF(ToPoints(_image.Width, metadata.HorizontalResolution, metadata.ResolutionUnits),
                ToPoints(_image.Height, metadata.VerticalResolution, metadata.ResolutionUnits));
        }
    }

    private static float ToPoints(int pixels, double resolution, PixelResolutionUnit unit)
    {
        var dpi = unit switch
        {
            _ when resolution <= 0 => 96,
            PixelResolutionUnit.PixelsPerInch => resolution,
            PixelResolutionUnit.PixelsPerCentimeter => resolution * 2.54,
            PixelResolutionUnit.PixelsPerMeter => resolution * 0.0254,
            _ => 96
        };
        return (float)(pixels * 72 / dpi);
    }

    internal XImage ToXImage() =>
        XImage.FromImageSource(ImageSharpImageSource<Rgba32>.FromImageSharpImage(_image.Frames.CloneFrame(_frame), PngFormat.Instance));
}

public class PdfTiffImage : PdfImage
{
    public PdfTiffImage(Stream stream) : base(stream) { }

    public int FrameCount => _image.Frames.Count;

    public int ActiveFrame
    {
        get => _frame;
        set => _frame = value;
    }
}
