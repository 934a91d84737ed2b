/*
 * Replaces one straight MEP run with a planned detour of five legs joined by four elbows, working
 * inside Revit transactions. ValidateSource rejects unsuitable runs before any work starts.
 * Reroute drives one or more Attempt calls, re-planning through Replan when an elbow does not fit,
 * and commits only the final attempt. Each Attempt records the source's endpoint peers as
 * connector keys and disconnects the source. It then builds the legs, carries over cross-section
 * orientation, insulation, lining and captured element context, adds the elbows, reconnects the
 * peers and verifies the result. It deletes the source and checks for clashes before committing.
 * RollbackOnError turns transaction errors into a rollback and keeps their text for the exceptions
 * Attempt throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using Talvinia.AvoidMepClash.Core;
using Talvinia.AvoidMepClash.Workflow.Core;
using Talvinia.AvoidMepClash.Workflow.Models;
namespace Talvinia.AvoidMepClash.Revit;

internal static class RerouteService
{
    /// <summary>
    /// Distance threshold in internal units for endpoint drift and for leftover leg length; it also
    /// floors the measured fitting radius.
    /// </summary>
    const double PositionTolerance = 1e-5;
    /// <summary>
    /// Checks run in order and the first failure throws InvalidOperationException with a message
    /// for the user; a run that passes is unchanged.
    /// </summary>
    public static void ValidateSource(MEPCurve source)
    {
        if (!new MepCurveSelectionFilter().AllowElement(source))
            throw new InvalidOperationException("Select a straight, rigid MEP curve in the host model.");
        if (source.Pinned
            || source.GroupId != ElementId.InvalidElementId
            || source.AssemblyInstanceId != ElementId.InvalidElementId)
            throw new InvalidOperationException("The selected run is pinned, grouped, or in an assembly. Use an unpinned independent run.");
        if (source.DesignOption != null)
            throw new InvalidOperationException("Runs in design options are not supported in this version.");
        var connectors = source.ConnectorManager.Connectors.Cast<Connector>().ToList();
        // The run must have exactly two End connectors, and every other connector must be of
        // Reference type.
        var ends = connectors.Where(c => c.ConnectorType == ConnectorType.End).ToList();
        if (ends.Count != 2
            || connectors.Any(c => c.ConnectorType is not ConnectorType.End and not ConnectorType.Reference))
            throw new InvalidOperationException(
                "The selected run has taps or branch connectors. Select an individual straight segment between fittings.");
        // An end with zero or one physical peer passes, so open ends are allowed; two or more
        // peers fail.
        if (ends.Any(c => PhysicalPeers(c).Count > 1))
            throw new InvalidOperationException(
                "An endpoint has multiple physical connections. Resolve that connection before rerouting.");
    }

    /// <summary>
    /// Replaces the source run by the plan's five legs and four elbows. In Auto minimum-length
    /// mode an elbow that does not fit grows the allowance and re-plans, up to MaximumAttempts
    /// times; the grown allowance is then shrunk as far as it still works, trying each value in a
    /// rolled-back attempt. A failed attempt leaves the model unchanged. Returns the new legs and
    /// then the elbows.
    /// </summary>
    public static IReadOnlyList<ElementId> Reroute(Document doc, ReroutePlan plan, RouteRequest request, ClashDetectionEngine clashEngine)
    {
        if (!plan.IsValid)
            throw new InvalidOperationException("The reroute plan is incomplete. Select the run and its obstacles again.");
        var sourceId = plan.MainElementInfo.Element.Id;
        var tolerance = doc.Application.ShortCurveTolerance;
        // Stays null until an elbow fails; while it is null, the first successful attempt is
        // committed and returned directly.
        double? failedMinimum = null;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // After a failure, later loop attempts are trials that are rolled back; a success
                // only confirms that the grown allowance works.
                if (failedMinimum is null)
                    return Attempt(doc, sourceId, plan, clashEngine, true);
                Attempt(doc, sourceId, plan, clashEngine, false);
                break;
            }
            catch (FittingAllowanceException ex) when (plan.AutomaticMinimumLength && ex.CanGrowAllowance
                && attempt < FittingAllowancePolicy.MaximumAttempts)
            {
                // Holds the most recent failed minimum, which becomes the lower bound of the
                // compact search. Example: m0 fails and grows to m1, and the trial at m1 succeeds,
                // so the search runs between m0 and m1.
                failedMinimum = plan.MinimumStraightLengthInternal;
                request = Replan(plan, request,
                    FittingAllowancePolicy.IncreaseMinimum(failedMinimum.Value, ex.MeasuredFittingRadius, tolerance));
            }
        }
        // Only errors that must stop the session escape a trial; any other failure means the
        // tried allowance does not work.
        var compact = FittingAllowancePolicy.FindCompactAllowance(failedMinimum.Value, plan.MinimumStraightLengthInternal, tolerance, minimum =>
        {
            // Each trial re-plans the shared plan, so the plan is left at the last tried value
            // rather than the chosen one.
            try { Replan(plan, request, minimum); Attempt(doc, sourceId, plan, clashEngine, false); return true; }
            catch (Exception ex) when (!RevitFailurePolicy.MustStopSession(ex)) { return false; }
        });
        // Restores the plan to the chosen compact allowance before the committed run; that run can
        // still throw.
        Replan(plan, request, compact);
        return Attempt(doc, sourceId, plan, clashEngine, true);
    }

    /// <summary>
    /// Auto minimum-length mode: a middle segment holds two elbows, an end leg and the setback
    /// before an obstacle one.
    /// </summary>
    internal static RouteRequest WithAllowance(RouteRequest request, double minimum)
        => request with { MinimumStraightLength = minimum, EndLegMinimum = minimum / 2, BendSetback = minimum / 2 };

    /// <summary>
    /// Keeps the plan's SafePlan, RoutePoints and internal allowance fields in step with the
    /// request; callers keep the returned request for later re-plans.
    /// </summary>
    static RouteRequest Replan(ReroutePlan plan, RouteRequest request, double minimum)
    {
        request = WithAllowance(request, minimum);
        plan.SafePlan = RoutePlanner.Plan(request);
        plan.RoutePoints = plan.SafePlan.Points.Select(ObstacleGeometry.ToXyz).ToList();
        plan.MinimumStraightLengthInternal = minimum;
        plan.EndLegMinimumInternal = plan.BendSetbackInternal = minimum / 2;
        return request;
    }

    /// <summary>One reroute in its own transaction group, kept only when commit is true.</summary>
    static IReadOnlyList<ElementId> Attempt(Document doc, ElementId sourceId, ReroutePlan plan, ClashDetectionEngine clashEngine, bool commit)
    {
        // The group wraps the transaction so a committed transaction can still be rolled back when
        // commit is false.
        using var group = new TransactionGroup(doc, "Avoid MEP Clash");
        group.Start();
        using var transaction = new Transaction(doc, "Avoid MEP Clash");
        // Errors during commit roll the transaction back through this preprocessor, which keeps
        // their text for the exceptions below.
        var failures = new RollbackOnError();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(failures);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();
        var state = new RerouteState { fittings = [], curves = [], routeElements = [] };
        // The source is looked up by id on every attempt, not held across attempts.
        var source = (MEPCurve)doc.GetElement(sourceId)!;
        // Six points: points[0] and points[5] are the original ends, and points 1 to 4 are the
        // elbow corners.
        var points = plan.SafePlan.Points.Select(ObstacleGeometry.ToXyz).ToList();
        // Peers are stored as owner and connector ids before disconnecting, so they can be
        // resolved again after new elements exist.
        var startPeers = PhysicalPeers(NearestEnd(source, points[0])).Select(ConnectorKey.From).ToList();
        var endPeers = PhysicalPeers(NearestEnd(source, points[5])).Select(ConnectorKey.From).ToList();
        // Captured while the source still exists, then passed to the route clash check after the
        // source is deleted.
        var existing = clashEngine.GetExistingClashKeys(source);
        var context = SourceElementContext.Capture(source);
        var layers = plan.PreserveInsulationLining ? CaptureLayers(doc, source) : [];
        // Thickest insulation layer, with linings excluded; with no insulation this is 0. Example:
        // insulation 0.05 and lining 0.08 give 0.05.
        var insulation = layers.Where(l => !l.IsLining).Select(l => l.Thickness).DefaultIfEmpty(0).Max();
        // Seeds alignment from the source's own heading and start connector width axis, so the
        // first leg keeps the source's profile orientation.
        var direction = (points[5] - points[0]).Normalize();
        var width = NearestEnd(source, points[0]).CoordinateSystem.BasisX;
        DisconnectAll(source);

        // Order matters: each leg is aligned against the previous heading and width, and only then
        // are the heading and width read from it for the next leg.
        for (var i = 0; i < 5; i++)
        {
            var leg = MepCurveFactory.Create(doc, source, points[i], points[i + 1], plan.CopyMarkValue);
            AlignCrossSection(doc, leg, points[i], points[i + 1], direction, width);
            direction = (points[i + 1] - points[i]).Normalize();
            width = NearestEnd(leg, points[i]).CoordinateSystem.BasisX;
            state.curves.Add(leg);
        }
        // Records each leg's planned ends before the elbows trim the legs.
        state.originalLegGeometry = [.. Enumerable.Range(0, 5).Select(i => (i, i + 1, plan.SafePlan.Points[i], plan.SafePlan.Points[i + 1]))];
        try
        {
            // Elbow i joins the end of leg i to the start of leg i+1 at points[i+1].
            for (var i = 0; i < 4; i++)
                state.fittings.Add(doc.Create.NewElbowFitting(
                    NearestEnd(state.curves[i], points[i + 1]), NearestEnd(state.curves[i + 1], points[i + 1])));
        }
        catch (Exception ex) when (!RevitFailurePolicy.MustStopSession(ex))
        {
            // The plan's envelope radius is reported because no elbow exists to measure; the
            // growable flag lets Reroute enlarge the allowance.
            throw new FittingAllowanceException("An elbow does not fit between the planned legs. Use Auto minimum length, increase the Manual length, or change direction.",
                plan.FittingEnvelopeRadius, ex, true);
        }
        state.fittingRadius = MeasureFittingRadius(state.fittings, plan.SafePlan, insulation);
        // An elbow that consumed a whole leg leaves it reversed or empty.
        foreach (var (start, end, originalStart, originalEnd) in state.originalLegGeometry)
        {
            // The start index is also the leg index.
            var curve = ((LocationCurve)state.curves[start].Location!).Curve;
            // A trimmed leg whose forward length is at or below PositionTolerance counts as
            // consumed.
            if (FittingAllowancePolicy.RemainingForwardLength(originalStart, originalEnd,
                    ObstacleGeometry.ToVec(curve.GetEndPoint(0)), ObstacleGeometry.ToVec(curve.GetEndPoint(1))) <= PositionTolerance)
                throw new FittingAllowanceException($"The elbows leave no straight length between route points {start + 1} and {end + 1}.",
                    state.fittingRadius, null, true);
        }

        // Peers are reattached to the outer ends of the first and last legs.
        foreach (var peer in startPeers) NearestEnd(state.curves[0], points[0]).ConnectTo(peer.Resolve(doc));
        foreach (var peer in endPeers) NearestEnd(state.curves[4], points[5]).ConnectTo(peer.Resolve(doc));
        // Legs first, then elbows; this order is also the order of the returned ids.
        state.routeElements = [.. state.curves, .. state.fittings];
        foreach (var element in state.routeElements)
        {
            EnsureLayers(doc, element, layers);
            context.Apply(element);
        }
        // Both ends must stay at their original points and keep exactly their original peers.
        VerifyEndpoint(doc, state.curves[0], points[0], startPeers);
        VerifyEndpoint(doc, state.curves[4], points[5], endPeers);
        VerifyClearance(state.routeElements, plan.Obstacles, plan.ClearanceInternal, insulation, state.fittingRadius);
        // The source goes before the route is checked, so its own solid is no obstacle.
        doc.Delete(sourceId);
        if (clashEngine.FindRouteClash(state.routeElements, [.. startPeers.Select(p => p.Owner)],
                [.. endPeers.Select(p => p.Owner)], existing) is { } clash)
            throw new RouteCollisionException(clash);
        if (transaction.Commit() != TransactionStatus.Committed)
            throw failures.OnlyReversedSegments
                ? new FittingAllowanceException(failures.Message, state.fittingRadius, null, true)
                : new InvalidOperationException(failures.Message + Environment.NewLine + failures.Details);
        // Assimilate keeps the attempt as one undoable group; RollBack undoes the committed
        // transaction, so ids from a trial do not name elements in the document.
        if (commit) group.Assimilate();
        else group.RollBack();
        return [.. state.routeElements.Select(e => e.Id)];
    }

    /// <summary>
    /// Picks the End connector closest to the point; a tie goes to the first in enumeration order.
    /// </summary>
    static Connector NearestEnd(MEPCurve curve, XYZ point)
        => curve.ConnectorManager.Connectors.Cast<Connector>()
            .Where(c => c.ConnectorType == ConnectorType.End)
            .OrderBy(c => c.Origin.DistanceTo(point)).First();

    /// <summary>
    /// AllRefs also lists logical references, so the run's own connectors, Reference connectors and
    /// unconnected entries are filtered out.
    /// </summary>
    static List<Connector> PhysicalPeers(Connector connector)
        => connector.AllRefs.Cast<Connector>()
            .Where(c => c.Owner.Id != connector.Owner.Id
                     && c.ConnectorType != ConnectorType.Reference
                     && connector.IsConnectedTo(c))
            .ToList();

    // Disconnect only from materialized peers so dependent content is preserved.
    static void DisconnectAll(MEPCurve curve)
    {
        foreach (var c in curve.ConnectorManager.Connectors.Cast<Connector>()
                                   .Where(c => c.ConnectorType != ConnectorType.Reference))
            foreach (var peer in PhysicalPeers(c)) c.DisconnectFrom(peer);
    }

    /// <summary>
    /// Value equality on owner id and connector id lets VerifyEndpoint compare peer sets after
    /// elements are recreated.
    /// </summary>
    sealed record ConnectorKey(ElementId Owner, int Id)
    {
        public static ConnectorKey From(Connector c) => new(c.Owner.Id, c.Id);
        /// <summary>
        /// Tries the owner as a curve, then as a family instance's MEP model, and throws when
        /// neither yields the connector.
        /// </summary>
        public Connector Resolve(Document doc)
            => (doc.GetElement(Owner) as MEPCurve)?.ConnectorManager.Lookup(Id)
               ?? (doc.GetElement(Owner) as FamilyInstance)?.MEPModel?.ConnectorManager.Lookup(Id)
               ?? throw new InvalidOperationException("An original endpoint connector is no longer available.");
    }

    static void VerifyEndpoint(Document doc, MEPCurve curve, XYZ point,
                               IReadOnlyList<ConnectorKey> expected)
    {
        var end = NearestEnd(curve, point);
        if (end.Origin.DistanceTo(point) > PositionTolerance)
            throw new InvalidOperationException("An original endpoint moved during fitting creation.");

        var actual = PhysicalPeers(end).Select(ConnectorKey.From).ToHashSet();
        // Both checks are needed: the sets must match, and each expected peer must resolve to a
        // connector that is still connected.
        if (!actual.SetEquals(expected) || expected.Any(e => !end.IsConnectedTo(e.Resolve(doc))))
            throw new InvalidOperationException(
                "An original endpoint connection could not be preserved.");
    }

    // Rotate the curve about its own axis so that the connector's width
    // direction matches the old width carried through the heading change.
    static void AlignCrossSection(Document doc, MEPCurve curve, XYZ start, XYZ end,
        XYZ oldDirection, XYZ oldWidth)
    {
        var connector = NearestEnd(curve, start);
        // Families without modelled cross-section connectors have no profile
        // to preserve; endpoint connections are validated separately.
        if (connector.Shape == ConnectorProfileType.Invalid) return;
        var exit = (end - start).Normalize();
        // Carries the width through the turn by rotating it about the turn axis. Example: old
        // heading X, exit Z, width Y gives axis −Y at 90°, and width stays Y.
        var rotation = oldDirection.CrossProduct(exit);
        var cosine = Math.Clamp(oldDirection.DotProduct(exit), -1, 1);
        var width = oldWidth;
        // Parallel and reversed headings have no usable axis, so the width is kept as is.
        if (rotation.GetLength() > 1e-9)
        {
            var axis = rotation.Normalize();
            var angle = Math.Acos(cosine);
            width = oldWidth * Math.Cos(angle) + axis.CrossProduct(oldWidth) * Math.Sin(angle)
                  + axis * axis.DotProduct(oldWidth) * (1 - Math.Cos(angle));
        }
        var basis = connector.CoordinateSystem.BasisX;
        // Signed angle from the connector's current width axis to the target width, measured about
        // the exit. Example: basis X, width Y, exit Z gives atan2(1, 0) = +90°.
        var delta = Math.Atan2(exit.DotProduct(basis.CrossProduct(width)), basis.DotProduct(width));
        if (Math.Abs(delta) <= 1e-8) return;
        ElementTransformUtils.RotateElement(doc, curve.Id,
            Line.CreateUnbound(start, exit), delta);
        // Regenerates so the leg's connector coordinate system reflects the rotation before
        // Attempt reads it.
        doc.Regenerate();
    }

    sealed record Layer(ElementId Type, double Thickness, bool IsPipe, bool IsLining);

    /// <summary>
    /// Pipes yield insulation only; ducts yield insulation followed by lining; other curve types
    /// yield none.
    /// </summary>
    static List<Layer> CaptureLayers(Document doc, MEPCurve source) => source switch
    {
        Pipe => InsulationLiningBase.GetInsulationIds(doc, source.Id).Select(doc.GetElement)
                    .OfType<InsulationLiningBase>()
                    .Select(e => new Layer(e.GetTypeId(), e.Thickness, true, false)).ToList(),
        Duct => InsulationLiningBase.GetInsulationIds(doc, source.Id).Select(doc.GetElement)
                    .OfType<InsulationLiningBase>()
                    .Select(e => new Layer(e.GetTypeId(), e.Thickness, false, false))
                    .Concat(InsulationLiningBase.GetLiningIds(doc, source.Id)
                    .Select(doc.GetElement).OfType<InsulationLiningBase>()
                    .Select(e => new Layer(e.GetTypeId(), e.Thickness, false, true))).ToList(),
        _ => []
    };

    static void EnsureLayers(Document doc, Element host, IReadOnlyList<Layer> layers)
    {
        // A layer is skipped when the host already has one of the same type and thickness;
        // otherwise the matching insulation or lining is created.
        foreach (var layer in layers)
        {
            var existing = (layer.IsLining
                ? InsulationLiningBase.GetLiningIds(doc, host.Id)
                : InsulationLiningBase.GetInsulationIds(doc, host.Id))
                .Select(doc.GetElement).OfType<InsulationLiningBase>();
            if (existing.Any(e => e.GetTypeId() == layer.Type && Math.Abs(e.Thickness - layer.Thickness) < 1e-8))
                continue;
            if (layer.IsPipe) PipeInsulation.Create(doc, host.Id, layer.Type, layer.Thickness);
            else if (layer.IsLining) DuctLining.Create(doc, host.Id, layer.Type, layer.Thickness);
            else DuctInsulation.Create(doc, host.Id, layer.Type, layer.Thickness);
        }
    }

    /// <summary>
    /// Largest distance from elbow i's route point points[i+1] to a corner of its
    /// insulation-expanded bounds, floored at PositionTolerance.
    /// </summary>
    static double MeasureFittingRadius(IReadOnlyList<FamilyInstance> fittings, RoutePlan plan, double insulation)
        => Math.Max(PositionTolerance, fittings
            .SelectMany((fitting, index) => ObstacleGeometry.GetBounds(fitting).Expanded(insulation).Corners
                .Select(corner => (corner - plan.Points[index + 1]).Length))
            .Max());

    static void VerifyClearance(
        IEnumerable<Element> elements,
        IReadOnlyList<Obstacle> obstacles,
        double clearance,
        double insulation,
        double fittingRadius)
    {
        // A straight leg is tested as a segment against the obstacle box inflated by clearance
        // plus its envelope radius; failing there is final. Other elements are tested by box
        // overlap and can trigger growth.
        foreach (var e in elements)
        {
            if (e is MEPCurve c)
            {
                var curve = ((LocationCurve)c.Location).Curve;
                foreach (var ob in obstacles)
                    if (ob.Bounds.IntersectsSegment(ObstacleGeometry.ToVec(curve.GetEndPoint(0)),
                            ObstacleGeometry.ToVec(curve.GetEndPoint(1)), clearance + ObstacleGeometry.GetEnvelopeRadius(c)))
                        throw new InvalidOperationException(
                            "A finished segment still enters the clearance envelope of " + ob.Label + ".");
            }
            else
            {
                var inflated = ObstacleGeometry.GetBounds(e).Expanded(clearance + insulation);
                foreach (var ob in obstacles)
                    if (Overlaps(inflated, ob.Bounds))
                        throw new FittingAllowanceException(
                            "An elbow enters the clearance envelope of " + ob.Label +
                            ". Use Auto minimum length, increase the Manual length, or change direction.",
                            fittingRadius, null, true);
            }
        }
    }

    /// <summary>
    /// Collects error-severity failures and always rolls back when any exist.
    /// </summary>
    sealed class RollbackOnError : IFailuresPreprocessor
    {
        public bool OnlyReversedSegments { get; private set; }
        public string Message { get; private set; } = "";
        public string Details { get; private set; } = "";
        public HashSet<long> FailedElementIds { get; private set; } = [];

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var errors = failuresAccessor.GetFailureMessages()
                .Where(f => f.GetSeverity() == FailureSeverity.Error).ToList();
            // Warnings alone let the transaction continue.
            if (errors.Count == 0) return FailureProcessingResult.Continue;

            // True only when every error is DuctPipeModified.
            OnlyReversedSegments = errors.All(e =>
                e.GetFailureDefinitionId().Guid == BuiltInFailures.PipingFailures.DuctPipeModified.Guid);
            FailedElementIds = errors.SelectMany(e => e.GetFailingElementIds())
                                     .Select(id => id.Value).ToHashSet();
            // Preserve all distinct messages.
            Message = string.Join(" ", errors.Select(e => e.GetDescriptionText()).Distinct());
            Details = string.Join(Environment.NewLine, errors.Select(e =>
                $"Failure {e.GetFailureDefinitionId().Guid}: {e.GetDescriptionText()} | Failing elements: {string.Join(", ", e.GetFailingElementIds().Select(id => id.Value))} | Additional elements: {string.Join(", ", e.GetAdditionalElementIds().Select(id => id.Value))}"));
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Per-attempt working set, filled step by step inside Attempt.
    /// </summary>
    struct RerouteState
    {
        public double fittingRadius;
        public List<FamilyInstance> fittings;
        public (int Start, int End, Vec3 OriginalStart, Vec3 OriginalEnd)[] originalLegGeometry;
        public List<MEPCurve> curves;
        public List<Element> routeElements;
    }

    /// <summary>
    /// Inclusive test on all three axes, so boxes that only touch count as overlapping.
    /// </summary>
    static bool Overlaps(Bounds3 a, Bounds3 b)
        => a.Min.X <= b.Max.X && a.Max.X >= b.Min.X
        && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y
        && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
}
