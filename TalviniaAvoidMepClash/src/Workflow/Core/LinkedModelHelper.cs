/*
 * Lists the link instances of a document and collects the elements of a linked document whose
 * bounding boxes meet the outline of host-space solids. The solids are first mapped into link
 * coordinates with the inverse of the link's total transform. A link whose document is not loaded
 * yields an empty list.
 */
using Autodesk.Revit.DB;
using Talvinia.AvoidMepClash.Revit;

namespace Talvinia.AvoidMepClash.Workflow.Core;

public static class LinkedModelHelper
{
    /// <summary>
    /// Instances whose document is not loaded are included too; GetElementsInLink returns nothing
    /// for them.
    /// </summary>
    public static List<RevitLinkInstance> GetLinkInstances(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .ToList();
    }

    /// <summary>
    /// A single-solid convenience overload that applies no category filter.
    /// </summary>
    public static List<Element> GetElementsInLink(RevitLinkInstance linkInstance, Solid boundingSolid)
    {
        return GetElementsInLink(linkInstance, [boundingSolid]);
    }

    /// <summary>
    /// Returns linked-model elements whose bounding boxes meet the combined
    /// bounds of the source solids. The caller's subsequent solid checks
    /// supply precision.
    /// </summary>
    public static List<Element> GetElementsInLink(
        RevitLinkInstance linkInstance,
        IReadOnlyList<Solid> sourceSolids,
        ICollection<ElementId> targetCategoryIds = null)
    {
        Document linkDoc = linkInstance.GetLinkDocument();
        // GetLinkDocument returns null for an unloaded link, which is treated as having no
        // obstacles.
        if (linkDoc is null) return [];

        try
        {
            // The collector runs in the link document, so the bounds must be in link coordinates,
            // which is host space mapped by the inverse transform.
            Transform toLink = linkInstance.GetTotalTransform().Inverse;
            using Outline bounds = SolidIntersectionHelper.GetOutline(sourceSolids
                .Select(solid => SolidUtils.CreateTransformed(solid, toLink))
                .ToArray());
            var collector = new FilteredElementCollector(linkDoc)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(bounds));
            // A null category list keeps every non-type element whose bounding box matches.
            if (targetCategoryIds is not null)
                collector.WherePasses(new ElementMulticategoryFilter(targetCategoryIds));
            return collector.ToList();
        }
        catch (Exception ex) when (!RevitFailurePolicy.MustStopSession(ex))
        {
            // Wrapping the failure keeps an uninspected link from being read as a link with no
            // obstacles.
            throw new InvalidOperationException(
                $"Could not inspect obstacles in linked model '{linkInstance.Name}'. Check the link placement and model geometry before creating a bypass.",
                ex);
        }
    }
}
