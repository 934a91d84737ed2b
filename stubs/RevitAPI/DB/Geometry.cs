// Stand-in for the host's API: the simplest geometry that serves the callers (lines, boxes,
// outlines, references).
namespace Autodesk.Revit.DB
{
    public abstract partial class APIObject : IDisposable
    {
        public bool IsReadOnly => false;
        public virtual void Dispose() { }
    }

    public abstract partial class GeometryObject : APIObject
    {
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        /// <summary>
        /// Every curve reports itself bound here, even a line from CreateUnbound, unlike the host,
        /// where an unbound line gives false.
        /// </summary>
        public bool IsBound => true;
        /// <summary>Point at a normalized (0..1) or raw parameter along the curve.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract IntersectionResult? Project(XYZ point);
        public double Distance(XYZ point) => Project(point)?.Distance ?? double.PositiveInfinity;
    }

    public partial class Line : Curve
    {
        private readonly XYZ _start, _end;
        private readonly bool _bound;
        private Line(XYZ start, XYZ end, bool bound) { _start = start; _end = end; _bound = bound; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            // Only points closer than 1e-9 are rejected here; the host rejects any line shorter
            // than its short-curve tolerance, about 0.0026 feet, with the same exception type.
            if (start.DistanceTo(end) < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are too close to make a line.");
            return new Line(start, end, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize(), false);

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _bound ? _start.DistanceTo(_end) : double.PositiveInfinity;
        public override XYZ Evaluate(double parameter, bool normalized) => _start + (normalized ? (_end - _start) * parameter : Direction * parameter);
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end), _bound);

        public override IntersectionResult Project(XYZ point)
        {
            var length = _start.DistanceTo(_end);
            var t = (point - _start).DotProduct(Direction);
            if (_bound) t = Math.Max(0, Math.Min(length, t));
            var onLine = _start + Direction * t;
            return new IntersectionResult(onLine, onLine.DistanceTo(point), t);
        }
    }

    public partial class IntersectionResult
    {
        public IntersectionResult(XYZ point, double distance, double parameter) { XYZPoint = point; Distance = distance; Parameter = parameter; }
        public XYZ XYZPoint { get; }
        public double Distance { get; }
        public double Parameter { get; }
    }

    public partial class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public partial class Outline : APIObject
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance)
            => point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
            && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
            && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public bool Intersects(Outline other, double tolerance)
            => MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH, REFERENCE_TYPE_SUBELEMENT }

    /// <summary>A reference to an element, or through a link instance to an element of its linked model.</summary>
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; set; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ? GlobalPoint { get; set; }
        public ElementReferenceType ElementReferenceType { get; set; } = ElementReferenceType.REFERENCE_TYPE_NONE;

        /// <summary>Stand-in helper: a reference to an element of a linked model picked through its link instance.</summary>
        public static Reference ToLinked(Element linkInstance, Element linkedElement)
            => new Reference(linkInstance) { LinkedElementId = linkedElement.Id, ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_LINEAR };
    }
}
