// Stand-in for the host's API: a transformed box solid is the box around its transformed corners.
namespace Autodesk.Revit.DB
{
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
}
