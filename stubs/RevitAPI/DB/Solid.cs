// Stand-in for the host's API: solids are axis-aligned boxes, the simplest geometry that serves
// the callers.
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
}
