// Stand-in for Syncfusion.Drawing: only the members the importer uses.
namespace Syncfusion.Drawing;

public readonly record struct PointF(float X, float Y)
{
    public static PointF Empty => default;
}

public readonly record struct SizeF(float Width, float Height);

public readonly record struct RectangleF(PointF Location, SizeF Size);
