/*
 * Finds where the physical solids of an MEP run intersect elements of chosen categories, in the
 * host document and in every loaded linked document. It also checks a finished five-leg reroute
 * for new intersections. Both searches narrow candidates with a bounding-box filter over the
 * combined outline of the solids, and widen the categories with pipe and duct insulation.
 * Insulation and lining hits are mapped back to their host element and deduplicated by id, and
 * only then are actual solid intersections tested, with linked geometry moved into host
 * coordinates by the link's total transform. GetExistingClashKeys produces the keys that
 * FindRouteClash uses to ignore contacts the source already had at its end legs. Geometry failures
 * become InvalidOperationException unless RevitFailurePolicy says the session must stop.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Talvinia.AvoidMepClash.Revit;
using Talvinia.AvoidMepClash.Workflow.Models;

namespace Talvinia.AvoidMepClash.Workflow.Core;

public class ClashDetectionEngine
{
    /// <summary>
    /// The host document; FindClashes rejects a source from any other document, and FindRouteClash
    /// rejects route elements from any other document.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Only SearchHostModel and SearchLinkedModels are read here, and they decide which of the two
    /// search passes run.
    /// </summary>
    private readonly RerouteSettings _settings;

    /// <summary>
    /// Bounding-box filtered intersection with the actual run solids; identical
    /// hosted occurrences are deduplicated by Element.Id rather than geometry
    /// position.
    /// </summary>
    public ClashDetectionEngine(Document doc, RerouteSettings settings)
    {
        _doc = doc;
        _settings = settings;
    }

    /// <summary>
    /// Returns one ClashResult per distinct obstacle host whose solids overlap the run. The list is
    /// empty when nothing intersects, and also when both search flags are off.
    /// </summary>
    public List<ClashResult> FindClashes(Element mainElement, ICollection<ElementId> targetCategoryIds)
    {
        ArgumentNullException.ThrowIfNull(mainElement);
        ArgumentNullException.ThrowIfNull(targetCategoryIds);
        // An empty set would make PhysicalCandidates drop every hit, because hosts are kept only
        // when their category is in this set, so it is rejected up front.
        if (targetCategoryIds.Count == 0) throw new InvalidOperationException("Select at least one obstacle category.");
        if (!mainElement.Document.Equals(_doc))
            throw new InvalidOperationException("Select a source run in the current host model.");

        // These solids are in host coordinates, and every obstacle is compared against them.
        var sourceSolids = SolidIntersectionHelper.GetPhysicalSolids(mainElement);
        if (sourceSolids.Count == 0)
            throw new InvalidOperationException(
                "The selected run has no usable solid geometry. Select a physical, non-placeholder MEP run.");

        var clashes = new List<ClashResult>();
        // The collector uses the widened list so that insulation touching the run is found even
        // when its pipe or duct body is outside the bounding box.
        var searchCategories = SearchCategories(targetCategoryIds);

        if (_settings.SearchHostModel)
        {
            // The outline is disposed when this block ends, after the collector built from it has
            // been enumerated.
            using var sourceBounds = SolidIntersectionHelper.GetOutline(sourceSolids);
            var hostCandidates = new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(sourceBounds))
                .WherePasses(new ElementMulticategoryFilter(searchCategories));
            // Exclusions apply only to host candidates; the linked pass below passes none.
            foreach (var candidate in PhysicalCandidates(
                hostCandidates, targetCategoryIds, GetHostExclusions(mainElement)))
            {
                // A null point means the bounding boxes met but no solid actually overlapped, so
                // the candidate is not a clash.
                if (FindIntersectionPoint(sourceSolids, candidate, null) is not { } point) continue;
                clashes.Add(new ClashResult
                {
                    MainElementId = mainElement.Id,
                    ClashingElementId = candidate.Id,
                    ClashingElement = candidate,
                    CategoryName = candidate.Category?.Name ?? "Unknown",
                    IsLinked = false,
                    ClashPoint = point,
                });
            }
        }

        if (_settings.SearchLinkedModels)
        {
            foreach (RevitLinkInstance linkInstance in LinkedModelHelper.GetLinkInstances(_doc))
            {
                // The link's elements are prefiltered by the source outline mapped into link
                // coordinates.
                var linkedElements = LinkedModelHelper.GetElementsInLink(
                    linkInstance, sourceSolids, searchCategories);
                // Obstacle solids from the link are transformed into host space with this
                // transform, because the source solids are in host coordinates.
                Transform toHost = linkInstance.GetTotalTransform();
                foreach (var candidate in PhysicalCandidates(linkedElements, targetCategoryIds))
                {
                    if (FindIntersectionPoint(sourceSolids, candidate, toHost) is not { } point) continue;
                    clashes.Add(new ClashResult
                    {
                        MainElementId = mainElement.Id,
                        ClashingElementId = candidate.Id,
                        ClashingElement = candidate,
                        CategoryName = candidate.Category?.Name ?? "Unknown",
                        IsLinked = true,
                        LinkInstanceId = linkInstance.Id,
                        LinkedModelName = linkInstance.Name,
                        ClashPoint = point,
                    });
                }
            }
        }

        return clashes;
    }

    /// <summary>
    /// Host clashes become (element id, null) and linked clashes become (link instance id, element
    /// id), so equal numeric ids from different documents stay distinct. LinkInstanceId is always
    /// set on linked results built by FindClashes. The search uses every target category but still
    /// follows the two search flags.
    /// </summary>
    public IReadOnlySet<(long Primary, long? Secondary)> GetExistingClashKeys(Element source) =>
        FindClashes(source, MepElementHelper.GetTargetCategories())
            .Select(static clash => clash.IsLinked
                ? (clash.LinkInstanceId!.Value, (long?)clash.ClashingElementId.Value)
                : (clash.ClashingElementId.Value, (long?)null))
            .ToHashSet();

    /// <summary>
    /// Returns a message for the first intersection found, or null when the route is clear. The
    /// host pass runs before the linked pass, so a host clash is reported first. Indexes 0 and 4
    /// are the end legs that meet the original peers.
    /// </summary>
    public string FindRouteClash(
        IReadOnlyList<Element> routeElements,
        IReadOnlyCollection<ElementId> originalStartPeers,
        IReadOnlyCollection<ElementId> originalEndPeers,
        IReadOnlySet<(long Primary, long? Secondary)> existingClashes = null)
    {
        ArgumentNullException.ThrowIfNull(routeElements);
        ArgumentNullException.ThrowIfNull(originalStartPeers);
        ArgumentNullException.ThrowIfNull(originalEndPeers);
        // Five MEPCurve legs are required up front because the peer and existing-clash rules below
        // index route elements 0 and 4.
        if (routeElements.Count < 5 ||
            routeElements.Take(5).Any(static element => element is not MEPCurve))
            throw new InvalidOperationException(
                "A finished route must contain its five legs before its fittings.");

        // Each element is validated and its solids are computed once here, and then reused for
        // every obstacle.
        var route = routeElements.Select(element =>
        {
            if (!element.IsValidObject || !element.Document.Equals(_doc))
                throw new InvalidOperationException(
                    "A finished route element is unavailable in the host model.");
            IReadOnlyList<Solid> solids = SolidIntersectionHelper.GetPhysicalSolids(element);
            if (solids.Count == 0)
                throw new InvalidOperationException(
                    $"The finished {SolidIntersectionHelper.Describe(element)} has no usable physical solids.");
            return (Element: element, Solids: solids);
        }).ToArray();
        // The flattened solids are used only to build bounds for the host collector and the link
        // prefilter.
        Solid[] routeSolids = route.SelectMany(part => part.Solids).ToArray();
        // The route's own elements overlap each other at their joints and are excluded from the
        // host candidates.
        HashSet<ElementId> routeIds = routeElements.Select(static element => element.Id).ToHashSet();
        var targetCategories = MepElementHelper.GetTargetCategories();
        var searchCategories = SearchCategories(targetCategories);

        // The key has the same shape as the keys from GetExistingClashKeys, so the existing-clash
        // check can match either a host or a linked obstacle.
        string intersectionMessage(Element obstacle, Transform toHost, string linkName, (long PrimaryId, long? SecondaryId) key)
        {
            try
            {
                // Obstacle solids are transformed once per obstacle rather than once per route
                // solid.
                Solid[] worldObstacleSolids = SolidIntersectionHelper.GetPhysicalSolids(obstacle)
                    .Select(solid => toHost is null ? solid : SolidUtils.CreateTransformed(solid, toHost))
                    .ToArray();
                foreach (var part in route)
                {
                    // Untouched host peers of the original ends are preserved
                    // host context, not new route obstacles.
                    if (toHost is null &&
                        ((part.Element.Id == routeElements[0].Id && originalStartPeers.Contains(obstacle.Id)) ||
                         (part.Element.Id == routeElements[4].Id && originalEndPeers.Contains(obstacle.Id))))
                        continue;
                    // Contacts that already existed on the source are not new
                    // clashes of the end legs.
                    if (existingClashes?.Contains(key) == true &&
                        (part.Element.Id == routeElements[0].Id ||
                         part.Element.Id == routeElements[4].Id))
                        continue;
                    // The first overlapping pair ends the whole search with a message naming the
                    // route part and the obstacle.
                    foreach (Solid routeSolid in part.Solids)
                    {
                        foreach (Solid worldObstacleSolid in worldObstacleSolids)
                        {
                            if (!SolidIntersectionHelper.SolidsIntersect(routeSolid, worldObstacleSolid))
                                continue;
                            string modelContext = linkName is null ? "." : $" in linked model '{linkName}'.";
                            return $"The finished {SolidIntersectionHelper.Describe(part.Element)} intersects " +
                                $"{SolidIntersectionHelper.Describe(obstacle)}{modelContext}";
                        }
                    }
                }

                // Null means this obstacle touches no checked route part, and the caller moves on
                // to the next candidate.
                return null;
            }
            catch (Exception ex) when (!RevitFailurePolicy.MustStopSession(ex))
            {
                // Rethrowing means an obstacle that could not be checked is never treated as
                // clear.
                string modelContext = linkName is null ? "." : $" in linked model '{linkName}'.";
                throw new InvalidOperationException(
                    $"Could not reliably check the finished route against {SolidIntersectionHelper.Describe(obstacle)}{modelContext}",
                    ex);
            }
        }

        if (_settings.SearchHostModel)
        {
            using var routeBounds = SolidIntersectionHelper.GetOutline(routeSolids);
            var hostCandidates = new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(routeBounds))
                .WherePasses(new ElementMulticategoryFilter(searchCategories));
            // Passing routeIds as the exclusions keeps the route from clashing with itself.
            foreach (var candidate in PhysicalCandidates(hostCandidates, targetCategories, routeIds))
            {
                string clashMessage = intersectionMessage(
                    candidate, null, null, (candidate.Id.Value, null));
                if (clashMessage is not null) return clashMessage;
            }
        }

        if (_settings.SearchLinkedModels)
        {
            foreach (RevitLinkInstance linkInstance in LinkedModelHelper.GetLinkInstances(_doc))
            {
                var linkedElements = LinkedModelHelper.GetElementsInLink(
                    linkInstance, routeSolids, searchCategories);
                Transform toHost = linkInstance.GetTotalTransform();
                foreach (var candidate in PhysicalCandidates(linkedElements, targetCategories))
                {
                    string clashMessage = intersectionMessage(
                        candidate, toHost, linkInstance.Name,
                        (linkInstance.Id.Value, candidate.Id.Value));
                    if (clashMessage is not null) return clashMessage;
                }
            }
        }

        // Reached only when no candidate in either enabled pass produced a message.
        return null;
    }

    /// <summary>
    /// With targets {Pipes}, the result is {Pipes, PipeInsulations, DuctInsulations}; Distinct
    /// drops a duplicate if the caller already listed an insulation category.
    /// </summary>
    private static ElementId[] SearchCategories(IEnumerable<ElementId> targetCategoryIds) =>
        // Insulation layers are queried regardless of the target selection;
        // every hit is mapped back to its MEP host before clash scoring.
        [.. targetCategoryIds
            .Concat([
                new ElementId(BuiltInCategory.OST_PipeInsulations),
                new ElementId(BuiltInCategory.OST_DuctInsulations),
            ])
            .Distinct()];

    /// <summary>
    /// Lazily yields host elements. A pipe and its insulation hit together yield the pipe only
    /// once. Insulation whose host category is not among the targets is dropped, even though
    /// insulation was searched.
    /// </summary>
    private static IEnumerable<Element> PhysicalCandidates(
        IEnumerable<Element> candidates,
        ICollection<ElementId> targetCategoryIds,
        ICollection<ElementId> excluded = null)
    {
        var seen = new HashSet<ElementId>();
        foreach (Element candidate in candidates)
        {
            // The host is looked up in the candidate's own document, so linked insulation resolves
            // inside the linked document.
            Element host = candidate is InsulationLiningBase liner
                ? candidate.Document.GetElement(liner.HostElementId)
                : candidate;
            // A missing host throws instead of being skipped, so no clash is lost silently.
            if (host is null)
                throw new InvalidOperationException(
                    $"The host of {SolidIntersectionHelper.Describe(candidate)} is unavailable.");

            // Filtering uses targetCategoryIds and not the widened search list, which is why bare
            // insulation elements never reach the caller.
            if (host.Category is { } category &&
                targetCategoryIds.Contains(category.Id) &&
                excluded?.Contains(host.Id) != true &&
                seen.Add(host.Id))
                yield return host;
        }
    }

    /// <summary>
    /// Returns the centroid of the first non-null intersection solid, in host coordinates, or null
    /// when no obstacle solid overlaps any source solid.
    /// </summary>
    private static XYZ FindIntersectionPoint(
        IReadOnlyList<Solid> sourceSolids, Element obstacle, Transform toHost)
    {
        try
        {
            foreach (Solid solid in SolidIntersectionHelper.GetPhysicalSolids(obstacle))
            {
                // A null transform marks a host obstacle, which is already in host space.
                Solid worldObstacle = toHost is null
                    ? solid
                    : SolidUtils.CreateTransformed(solid, toHost);
                foreach (Solid sourceSolid in sourceSolids)
                {
                    Solid intersection =
                        SolidIntersectionHelper.GetIntersectionSolid(sourceSolid, worldObstacle);
                    // The centroid of the overlap volume becomes ClashResult.ClashPoint.
                    if (intersection is not null) return intersection.ComputeCentroid();
                }
            }
            return null;
        }
        catch (Exception ex) when (!RevitFailurePolicy.MustStopSession(ex))
        {
            // A clash must never be omitted merely because Boolean
            // intersection failed.
            string modelContext = toHost is null ? string.Empty : " in a linked model";
            throw new InvalidOperationException(
                $"Could not reliably check {SolidIntersectionHelper.Describe(obstacle)}{modelContext}. " +
                "Repair or simplify its geometry before automatic routing. No automatic bypass was created.",
                ex);
        }
    }

    /// <summary>
    /// Excludes the source itself, the insulation of a pipe or duct source,
    /// the lining of a duct source, and the peers joined at its end connectors.
    /// </summary>
    private static ICollection<ElementId> GetHostExclusions(Element source)
    {
        // The source is always excluded, so it never clashes with itself.
        var excluded = new HashSet<ElementId> { source.Id };
        if (source is Pipe or Duct)
        {
            // Insulation wraps the run, so it would otherwise always intersect it.
            excluded.UnionWith(InsulationLiningBase.GetInsulationIds(source.Document, source.Id));
            if (source is Duct)
                excluded.UnionWith(InsulationLiningBase.GetLiningIds(source.Document, source.Id));
        }
        // Reference-type connectors and connectors owned by the source are skipped, and
        // IsConnectedTo confirms the join before the owner is excluded.
        if (source is MEPCurve sourceCurve)
        {
            // Ignore only the source's own two ends when a peer really joins
            // them. Other connectors still intersect the run and therefore
            // remain ordinary clash targets.
            foreach (Connector connector in sourceCurve.ConnectorManager.Connectors
                .Cast<Connector>()
                .Where(static c => c.ConnectorType == ConnectorType.End))
                foreach (Connector refConnector in connector.AllRefs)
                    if (refConnector.ConnectorType != ConnectorType.Reference &&
                        refConnector.Owner.Id != source.Id && connector.IsConnectedTo(refConnector))
                        excluded.Add(refConnector.Owner.Id);
        }
        // The set is passed to PhysicalCandidates, which compares it against host ids after
        // insulation is mapped back to its host.
        return excluded;
    }
}
