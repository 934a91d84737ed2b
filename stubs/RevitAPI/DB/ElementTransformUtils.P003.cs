// Stand-in for the host's API: moving elements and copying them between documents. A type whose
// name the destination already has is left to the duplicate-names handler (without one the copy
// aborts).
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
                var action = options?.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) ?? DuplicateTypeAction.Abort;
                if (action == DuplicateTypeAction.Abort) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Types with these names already exist in the destination.");
            }
            return sources.Where(s => !clashing.Contains(s)).Select(s => s.CopyInto(destinationDocument, transform ?? Transform.Identity).Id).ToList();
        }
    }
}
