/*
 * Draws a transient compass of coloured line strokes in one Revit view through the DirectContext3D
 * service, using the shared Instance. Show sets the target document, view and frame transform,
 * rebuilds the local strokes only when radius or guide inputs change, and computes the world
 * bounding box. RenderScene, called back by the service, rebuilds GPU buffers whenever _version
 * has moved past _bufferVersion or a buffer is no longer valid, then flushes the strokes as a line
 * list under the frame transform. Clear empties the strokes so CanExecute turns false;
 * ReleaseBuffers disposes the GPU resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;

namespace Talvinia.Tools.Route3D.Graphics;

internal sealed class WireCompassServer : IDirectContext3DServer
{
    public static WireCompassServer Instance { get; } = new();

    private static readonly Guid Id = new("12D97C20-8860-4685-941A-F85188029DD1");
    private sealed record Stroke(XYZ Start, XYZ End, ColorWithTransparency Color);
    private Stroke[] _strokes = Array.Empty<Stroke>();
    /// <summary>
    /// -1 never equals _version, forcing the first render to build buffers.
    /// </summary>
    private int _bufferVersion = -1;
    private Transform _worldTransform = Transform.Identity;
    private Document? _document;
    private ElementId? _viewId;
    private Outline? _bounds;
    private XYZ _localMin = XYZ.Zero;
    private XYZ _localMax = XYZ.Zero;
    private bool _renderFailureLogged;
    /// <summary>
    /// Incremented on every geometry change; RenderScene compares it with _bufferVersion.
    /// </summary>
    private int _version;
    private VertexBuffer? _vertices;
    private IndexBuffer? _indices;
    private VertexFormat? _format;
    private EffectInstance? _effect;
    private double _geometryRadius = double.NaN;
    private double _guideLength;
    private XYZ? _localGuide;

    public void Clear()
    {
        _strokes = Array.Empty<Stroke>();
        _document = null;
        _viewId = null;
        _bounds = null;
        _geometryRadius = double.NaN;
        _localGuide = null;
        _version++;
    }

    public void ReleaseBuffers()
    {
        _vertices?.Dispose();
        _indices?.Dispose();
        _format?.Dispose();
        _effect?.Dispose();
        _vertices = null;
        _indices = null;
        _format = null;
        _effect = null;
        _bufferVersion = -1;
    }

    public void Show(Document document, ElementId viewId, Core.RoutingFrame frame,
        double radius, XYZ? guide = null, double guideLength = 0)
    {
        var transform = Transform.Identity;
        transform.Origin = frame.Origin;
        transform.BasisX = frame.Forward;
        transform.BasisY = frame.Right;
        transform.BasisZ = frame.Up;
        // Projects the guide onto the frame axes, giving its local coordinates when the axes are
        // orthonormal, so it is stored in the same space as the strokes.
        XYZ? localGuide = guide is null ? null : new XYZ(guide.DotProduct(frame.Forward),
            guide.DotProduct(frame.Right), guide.DotProduct(frame.Up));

        // Rebuilds when there are no strokes yet, or when radius, guide presence or direction, or
        // guide length differ; otherwise only the transform and target are updated.
        if (_strokes.Length == 0 || Math.Abs(radius - _geometryRadius) > 1e-10 ||
            !(localGuide is null ? _localGuide is null : _localGuide?.IsAlmostEqualTo(localGuide) == true) ||
            Math.Abs(guideLength - _guideLength) > 1e-10)
        {
            BuildLocalGeometry(radius, localGuide, guideLength);
            _geometryRadius = radius;
            _localGuide = localGuide;
            _guideLength = guideLength;
        }
        _worldTransform = transform;
        _document = document;
        _viewId = viewId;
        var points = new List<XYZ>();
        // Transforms all eight corners of the local box and takes their min and max, so the world
        // box encloses the rotated geometry.
        foreach (double x in new[] { _localMin.X, _localMax.X })
            foreach (double y in new[] { _localMin.Y, _localMax.Y })
                foreach (double z in new[] { _localMin.Z, _localMax.Z })
                    points.Add(transform.OfPoint(new XYZ(x, y, z)));
        _bounds = new Outline(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
    }

    private void BuildLocalGeometry(double radius, XYZ? guide, double guideLength)
    {
        // Frame components map to local X, Y, Z to match the transform bases set in Show, scaled
        // by radius.
        XYZ Local(CompassPoint p) => new XYZ(p.Forward, p.Right, p.Up).Multiply(radius);
        var strokes = new List<Stroke>();
        var greenColor = new ColorWithTransparency(30, 160, 100, 0);
        var cyanColor = new ColorWithTransparency(40, 135, 225, 0);
        var orangeColor = new ColorWithTransparency(225, 135, 35, 0);
        var baseColor = new ColorWithTransparency(130, 155, 170, 0);
        // Tone indices resolve into this array: 0 to 3 are the fixed colours, then the cardinal
        // colours, then 192 ring colours.
        var colors = new List<ColorWithTransparency> { greenColor, baseColor, orangeColor, cyanColor };
        colors.AddRange(CompassPalette.Cardinals.Select(c => new ColorWithTransparency(c.R, c.G, c.B, 0)));
        // Each ring colour is sampled at its bin centre, e.g. i = 0 gives 0.9375 degrees.
        colors.AddRange(Enumerable.Range(0, 192).Select(i =>
            CompassPalette.RingColor((i + .5) * 360 / 192)).Select(c => new ColorWithTransparency(c.R, c.G, c.B, 0)));
        var colorArray = colors.ToArray();
        foreach (CompassLine line in HemisphereGeometry.Lines)
            strokes.Add(new Stroke(Local(line.Start), Local(line.End), colorArray[line.Tone]));
        if (guide is not null)
        {
            // Dashed guide: twelve dashes, each 1/24 of the length with equal gaps, the last
            // ending at 23/24.
            for (int i = 0; i < 24; i += 2)
                strokes.Add(new Stroke(guide.Multiply(guideLength * i / 24), guide.Multiply(guideLength * (i + 1) / 24), orangeColor));
            var tip = guide.Multiply(guideLength);
            // A small cross at the tip along local Y and Z, each arm 0.07 of the radius.
            strokes.Add(new Stroke(tip - XYZ.BasisY.Multiply(radius * .07), tip + XYZ.BasisY.Multiply(radius * .07), orangeColor));
            strokes.Add(new Stroke(tip - XYZ.BasisZ.Multiply(radius * .07), tip + XYZ.BasisZ.Multiply(radius * .07), orangeColor));
        }
        var points = strokes.SelectMany(s => new[] { s.Start, s.End }).ToArray();
        _localMin = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        _localMax = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        _strokes = strokes.ToArray();
        // New geometry may log a render failure again.
        _renderFailureLogged = false;
        _version++;
    }

    /// <summary>
    /// Draws only when strokes exist and the view is the one passed to Show in the same document.
    /// </summary>
    public bool CanExecute(View view) => _strokes.Length > 0 && (_document?.Equals(view.Document) ?? false) && view.Id.Equals(_viewId);
    /// <summary>
    /// Without bounds a tiny box at the origin is reported.
    /// </summary>
    public Outline GetBoundingBox(View view) => _bounds ?? new Outline(XYZ.Zero, new XYZ(.001, .001, .001));
    public bool UseInTransparentPass(View view) => false;
    public bool UsesHandles() => false;
    public string GetApplicationId() => "Talvinia.Tools.3DRoute";
    public string GetSourceId() => "Transient routing compass";
    public string GetName() => "Talvinia 3D wire compass";
    public string GetDescription() => "Draws local routing rings, angular ticks and a selected direction guide.";
    public string GetVendorId() => "NORVERO";
    public Guid GetServerId() => Id;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;

    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        if (!CanExecute(view)) return;
        try
        {
            // A local copy keeps counts and contents from the same array even if _strokes is
            // replaced meanwhile.
            var strokes = _strokes;
            // Each stroke has its own two vertices; none are shared.
            int points = strokes.Length * 2;
            int vertexFloats = points * VertexPositionColored.GetSizeInFloats();
            int indexShorts = strokes.Length * IndexLine.GetSizeInShortInts();
            if (_bufferVersion != _version || _vertices?.IsValid() != true ||
                _indices?.IsValid() != true || _format?.IsValid() != true || _effect?.IsValid() != true)
            {
                // Disposes any partly valid set so all four resources are rebuilt together.
                ReleaseBuffers();
                _vertices = new VertexBuffer(vertexFloats);
                _vertices.Map(vertexFloats);
                var vertexStream = _vertices.GetVertexStreamPositionColored();
                foreach (var s in strokes)
                {
                    vertexStream.AddVertex(new VertexPositionColored(s.Start, s.Color));
                    vertexStream.AddVertex(new VertexPositionColored(s.End, s.Color));
                }
                _vertices.Unmap();
                _indices = new IndexBuffer(indexShorts);
                _indices.Map(indexShorts);
                var indexStream = _indices.GetIndexStreamLine();
                // Stroke i uses vertices 2i and 2i+1, matching the order written above.
                for (int i = 0; i < strokes.Length; i++)
                    indexStream.AddLine(new IndexLine(i * 2, i * 2 + 1));
                _indices.Unmap();
                _format = new VertexFormat(VertexFormatBits.Position | VertexFormatBits.Color);
                _effect = new EffectInstance(VertexFormatBits.Position | VertexFormatBits.Color);
                _bufferVersion = _version;
            }
            // Vertices are in local frame coordinates; the transform places them, and the finally
            // block restores identity for later drawing.
            DrawContext.SetWorldTransform(_worldTransform);
            try { DrawContext.FlushBuffer(_vertices!, points, _indices!, indexShorts,
                    _format!, _effect!, PrimitiveType.LineList, 0, strokes.Length); }
            finally { DrawContext.SetWorldTransform(Transform.Identity); }
        }
        catch (Exception ex)
        {
            // Only the first failure per geometry build is logged, so a failing render does not
            // repeat the message every frame.
            if (_renderFailureLogged) return;
            Infrastructure.Log.Write($"3D compass render failed: {ex}");
            _renderFailureLogged = true;
        }
    }
}
