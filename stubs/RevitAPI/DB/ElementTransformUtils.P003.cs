// Stand-in for the host's API: moving elements and copying them between documents. A copy is a
// new element of the same class with the source's name, category, parameters, location and box,
// placed by the transform; a type whose name the destination already has is left to the
// duplicate-names handler (without one the copy aborts).
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            var element = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            if (element.Location is { } location) location.Move(translation);
            else if (element.BoundingBox is { } box) element.BoundingBox = new BoundingBoxXYZ { Min = box.Min + translation, Max = box.Max + translation };
        }

        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform? transform, CopyPasteOptions? options)
        {
            var sources = elementsToCopy.Select(id => sourceDocument.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An element to copy does not exist.")).ToList();
            var clashing = sources.OfType<ElementType>().Where(t => destinationDocument.Elements.OfType<ElementType>()
                .Any(d => d.GetType() == t.GetType() && d.FamilyName == t.FamilyName && d.Name == t.Name)).ToList();
            if (clashing.Count > 0)
            {
                var action = options?.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(clashing.Select(t => t.Id).ToList())) ?? DuplicateTypeAction.Abort;
                if (action == DuplicateTypeAction.Abort) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Types with these names already exist in the destination.");
            }
            return sources.Where(s => !clashing.Contains(s)).Select(s => s.CopyInto(destinationDocument, transform ?? Transform.Identity).Id).ToList();
        }
    }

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

    public partial class Parameter
    {
        internal object? RawValue => _value;
    }
}
