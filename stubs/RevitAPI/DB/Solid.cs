// Stand-in for the host's API: solids are axis-aligned boxes, the simplest geometry that serves
// the callers; a transformed box is the box around its transformed corners, and the
// intersection of two boxes is a box (empty, with no volume, when they do not meet).
namespace Autodesk.Revit.DB
{
    public partial class Solid : GeometryObject
    {
        /// <summary>Stand-in helper: the box from min to max.</summary>
        public Solid(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; }
        public XYZ Max { get; }
        public double Volume => Math.Max(0, Max.X - Min.X) * Math.Max(0, Max.Y - Min.Y) * Math.Max(0, Max.Z - Min.Z);
        public BoundingBoxXYZ GetBoundingBox() => new BoundingBoxXYZ { Min = Min, Max = Max };
        public XYZ ComputeCentroid() => (Min + Max) / 2;
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        public GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public partial class Options { }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var corners = Enumerable.Range(0, 8).Select(i => transform.OfPoint(new XYZ(
                (i & 1) == 0 ? solid.Min.X : solid.Max.X,
                (i & 2) == 0 ? solid.Min.Y : solid.Max.Y,
                (i & 4) == 0 ? solid.Min.Z : solid.Max.Z))).ToList();
            return new Solid(
                new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)));
        }
    }

    public enum BooleanOperationsType { Intersect }

    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type)
        {
            var min = new XYZ(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
            var max = new XYZ(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
            return new Solid(min, new XYZ(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z)));
        }
    }
}
