/*
 * Renders embedded SVG icon resources into frozen square bitmaps of 16 or 32 pixels. The two
 * public methods only pick a resource name and pass it to RenderSvg. RenderSvg loads the manifest
 * stream, reads the viewBox, turns each top-level path element into a GeometryDrawing with an
 * optional fill and stroke pen, then scales the viewBox onto the pixel square and rasterises it.
 * Only direct children named path are drawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Talvinia.Tools.Route3D.Graphics;

internal static class SvgIconFactory
{
    public static ImageSource Create3DRouteImage(int pixels = 32) => RenderSvg("3DRoute", pixels);

    public static ImageSource CreateCustomElbowImage(int pixels = 32) => RenderSvg("CustomElbow", pixels);

    private static ImageSource RenderSvg(string name, int pixels)
    {
        // Only the two ribbon sizes are accepted; any other value throws before the resource is
        // opened.
        if (pixels != 16 && pixels != 32)
            throw new ArgumentOutOfRangeException(nameof(pixels));

        using Stream stream = typeof(SvgIconFactory).Assembly.GetManifestResourceStream($"Talvinia.Icons.{name}.svg")
            ?? throw new InvalidOperationException($"Missing ribbon SVG: {name}");
        var root = XDocument.Load(stream).Root ?? throw new InvalidOperationException("Empty ribbon SVG.");
        // A missing viewBox falls back to a 32-unit square; values must be space separated and are
        // parsed with the invariant culture.
        double[] viewBox = ((string?)root.Attribute("viewBox") ?? "0 0 32 32")
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (viewBox.Length != 4 || viewBox[2] <= 0 || viewBox[3] <= 0)
            throw new InvalidOperationException("Invalid ribbon SVG viewBox.");

        var drawing = new DrawingGroup();
        // LocalName matching finds path elements whatever their XML namespace, but elements inside
        // groups are not reached.
        foreach (var element in root.Elements().Where(element => element.Name.LocalName == "path"))
        {
            Brush? fill = Brush((string?)element.Attribute("fill"));
            Brush? stroke = Brush((string?)element.Attribute("stroke"));
            // Stroke width is in viewBox units and scales with the transform below; it defaults to
            // 1.
            Pen? pen = stroke is null ? null : new Pen(stroke, double.Parse((string?)element.Attribute("stroke-width") ?? "1", System.Globalization.CultureInfo.InvariantCulture))
            {
                StartLineCap = (string?)element.Attribute("stroke-linecap") == "round" ? PenLineCap.Round : PenLineCap.Flat,
                EndLineCap = (string?)element.Attribute("stroke-linecap") == "round" ? PenLineCap.Round : PenLineCap.Flat,
                LineJoin = (string?)element.Attribute("stroke-linejoin") == "round" ? PenLineJoin.Round : PenLineJoin.Miter
            };
            drawing.Children.Add(new GeometryDrawing(fill, pen, Geometry.Parse((string?)element.Attribute("d") ?? "")));
        }
        // Freezing makes the drawing read-only before it is rendered into the visual.
        drawing.Freeze();

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // Maps viewBox onto the bitmap: for viewBox "4 4 24 24" at 32 pixels the scale is
            // 32/24 ≈ 1.333 and the offset is -4·32/24 ≈ -5.33, so the box corner lands at 0,0.
            dc.PushTransform(new MatrixTransform(pixels / viewBox[2], 0, 0, pixels / viewBox[3],
                -viewBox[0] * pixels / viewBox[2], -viewBox[1] * pixels / viewBox[3]));
            dc.DrawDrawing(drawing);
            dc.Pop();
        }
        // At 96 DPI one device-independent unit equals one pixel, so the transform above fills the
        // bitmap exactly.
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// A blank value or "none" yields no brush, so that part of the path is not painted.
    /// </summary>
    private static Brush? Brush(string? color) => string.IsNullOrWhiteSpace(color) || color == "none"
        ? null
        : new SolidColorBrush((Color)ColorConverter.ConvertFromString(color!));
}
