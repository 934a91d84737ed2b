// Stand-in for the host's API: an element copied into another document: a new element of the
// same class with the source's name, category, parameters, location and box, placed by the
// transform.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Element CopyInto(Document destination, Transform transform)
        {
            var copy = (Element)Activator.CreateInstance(GetType(), true)!;
            for (var type = GetType(); type != typeof(Element); type = type.BaseType!)
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    field.SetValue(copy, field.GetValue(this));
            destination.AddElement(copy);
            copy.Category = Category is null ? null : Category.BuiltInCategory != BuiltInCategory.INVALID ? destination.GetCategory(Category.BuiltInCategory) : Category;
            foreach (var p in _parameters)
                copy.AddParameter(new Parameter(copy, p.Definition, p.Id, p.StorageType, p.RawValue) { IsReadOnly = p.IsReadOnly, GUID = p.GUID });
            copy.Name = Name;
            if (_location is LocationPoint point) copy.Location = new LocationPoint(transform.OfPoint(point.Point), point.Rotation);
            else if (_location is LocationCurve curve) copy.Location = new LocationCurve(curve.Curve.CreateTransformed(transform));
            if (_boundingBox is { } box)
            {
                var corners = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Max.Z) }.Select(transform.OfPoint).ToList();
                copy.BoundingBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                    Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z))
                };
            }
            return copy;
        }
    }
}
