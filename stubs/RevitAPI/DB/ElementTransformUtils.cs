// Stand-in for the host's API: moving and rotating elements by their location (journalled); a
// rotated MEP curve turns its cross-section with it, a rotated family instance its connectors.
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var element = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            var rotation = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (element is MEPCurve curve) curve.WidthDirection = rotation.OfVector(curve.WidthDirection);
            if (element is FamilyInstance instance) instance.Turn(rotation);
            element.Location?.Rotate(axis, angle);
        }
    }
}
