/*
 * Decides which picked items can act as obstacles for the source run. Host elements and loaded
 * link instances are accepted as whole elements, and elements inside a link are accepted through
 * references into the linked document. Both paths first reject the source itself and any
 * insulation or lining hosted on it, then apply the same physical-obstacle test.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Talvinia.AvoidMepClash.Revit;

public sealed class ObstacleSelectionFilter : ISelectionFilter
{
    private readonly Document _document;
    private readonly ElementId _excluded;

    public ObstacleSelectionFilter(Document document, ElementId excluded)
    {
        _document = document;
        _excluded = excluded;
    }

    public bool AllowElement(Element element)
    {
        // Rejecting hosted insulation or lining stops the run's own layers from counting as
        // something it clashes with.
        if (IsSourceOrItsLayer(element))
        {
            return false;
        }

        return element is RevitLinkInstance link
            ? link.GetLinkDocument() is not null
            : IsPhysicalObstacle(element);
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        var element = _document.GetElement(reference.ElementId);
        if (element is null || IsSourceOrItsLayer(element))
        {
            return false;
        }

        if (element is RevitLinkInstance link)
        {
            // A reference to the link instance itself, rather than to an element inside it, has no
            // linked element id and is refused.
            if (reference.LinkedElementId == ElementId.InvalidElementId)
            {
                return false;
            }

            var linkedElement = link.GetLinkDocument()?.GetElement(reference.LinkedElementId);
            return linkedElement is not null && IsPhysicalObstacle(linkedElement);
        }

        return IsPhysicalObstacle(element);
    }

    private bool IsSourceOrItsLayer(Element element)
    {
        return element.Id == _excluded
            || element is InsulationLiningBase insulation && insulation.HostElementId == _excluded;
    }

    private static bool IsPhysicalObstacle(Element element)
    {
        if (element is ElementType or View or RevitLinkInstance or DatumPlane
            or SpatialElement or CurveElement || element.ViewSpecific)
        {
            return false;
        }

        var category = element.Category;
        if (category is null || category.CategoryType != CategoryType.Model)
        {
            return false;
        }

        // Passing a null view asks for the model-space box; an element with no such box, or with a
        // disabled one, has no usable geometry and is rejected.
        return element.get_BoundingBox(null) is { Enabled: true };
    }
}
