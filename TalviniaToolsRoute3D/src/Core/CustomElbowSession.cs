/*
 * Adds an elbow fitting and a new straight pipe at the open end of a selected straight pipe,
 * inside a Revit TransactionGroup that stays open for the whole session. Each preview lives in its
 * own nested group, so a new preview can be rolled back and rebuilt with other settings. The
 * constructor fixes a routing frame at the picked connector and starts the outer group. Preview
 * clears the previous nested group and builds a new one, and if that fails it rebuilds the last
 * settings that worked. Commit merges the preview group and then the session group, and Dispose
 * rolls back anything not committed. Call the constructor first, then Preview one or more times,
 * then Commit, and always end with Dispose.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Talvinia.Tools.Route3D.Infrastructure;

namespace Talvinia.Tools.Route3D.Core
{
    /// <summary>
    /// Bend and rotation are in degrees and length is in millimetres. Preview relies on record
    /// value equality to tell whether the settings have changed.
    /// </summary>
    internal sealed record CustomElbowSettings(
        double BendAngle = 30,
        double AxialRotation = 0,
        double LengthMillimeters = 1000);

    internal sealed record CustomElbowPreviewResult(bool Success, string Message);

    /// <summary>
    /// Owns two transaction groups: the outer session group, and at most one nested preview group
    /// that is left started while its elements are on show.
    /// </summary>
    internal sealed class CustomElbowSession : IDisposable
    {
        private readonly Document _document;
        private readonly ElementId _sourceId;
        private readonly RoutingFrame _frame;
        private readonly TransactionGroup _session;
        private TransactionGroup? _preview;
        /// <summary>
        /// Settings of the preview that is currently built. It is null when no valid preview
        /// exists, and Commit refuses in that case.
        /// </summary>
        private CustomElbowSettings? _lastGood;
        /// <summary>
        /// Set only after both groups have been assimilated, so that Dispose does not roll back
        /// committed work.
        /// </summary>
        private bool _committed;
        private bool _disposed;

        public ElementId? ElbowId { get; private set; }
        public ElementId? PipeId { get; private set; }

        public CustomElbowSession(Document document, Pipe pipe, Connector connector)
        {
            if (pipe.Location is not LocationCurve { Curve: Line })
                throw new InvalidOperationException("Custom Elbow requires a straight pipe with an open endpoint.");

            _document = document;
            _sourceId = pipe.Id;
            // Forward points outward from the picked end. Right is Z × forward, so for forward
            // (1,0,0) right is (0,1,0) and up is forward × right, (0,0,1).
            var forward = ConnectorUtils.GetOutwardDirection(pipe, connector.Origin).Normalize();
            var right = XYZ.BasisZ.CrossProduct(forward);
            // A vertical forward makes Z × forward nearly zero, so Y is used instead. For forward
            // (0,0,1) this gives right (1,0,0) and up (0,1,0).
            if (right.GetLength() < 1e-6) right = XYZ.BasisY.CrossProduct(forward);
            right = right.Normalize();
            _frame = new RoutingFrame(connector.Origin, forward, right,
                forward.CrossProduct(right).Normalize());

            _session = new TransactionGroup(document, "Talvinia Custom Elbow");
            if (_session.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Could not start Custom Elbow.");
        }

        public CustomElbowPreviewResult Preview(CustomElbowSettings settings)
        {
            // Equal settings with a live preview need no rebuild, because the elements already
            // exist.
            if (_lastGood == settings && _preview != null)
                return new CustomElbowPreviewResult(true,
                    "Preview ready. Click OK to keep the elbow and pipe.");

            // Saved before ClearPreview so the previous valid preview can be rebuilt if the new
            // settings fail.
            var restore = _lastGood;
            ClearPreview();
            try
            {
                BuildPreview(settings);
                _lastGood = settings;
                return new CustomElbowPreviewResult(true,
                    "Preview ready. Click OK to keep the elbow and pipe.");
            }
            catch (Exception ex)
            {
                // A failed build can leave its nested group started with partial elements, so it
                // is rolled back first.
                ClearPreview();
                Log.Write($"Custom Elbow preview rejected: {ex}");
                var reason = ex.Message;
                if (restore != null)
                {
                    try
                    {
                        // Rebuilding the last good settings keeps a valid preview on screen. If
                        // that also fails, everything is cleared and _lastGood becomes null, so
                        // Commit will refuse.
                        BuildPreview(restore);
                        _lastGood = restore;
                    }
                    catch (Exception restoreEx)
                    {
                        ClearPreview();
                        _lastGood = null;
                        Log.Write($"Custom Elbow preview restore: {restoreEx}");
                    }
                }
                return new CustomElbowPreviewResult(false,
                    "Cannot preview these values: " + reason);
            }
        }

        public void Commit()
        {
            if (_preview == null || _lastGood == null)
                throw new InvalidOperationException(
                    "Create a valid elbow preview before clicking OK.");
            // The nested group has to be merged into the session group before the session group
            // itself is merged. Otherwise the preview elements would not be part of the outer
            // commit.
            if (_preview.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException(
                    "Revit did not keep the elbow preview.");
            _preview.Dispose();
            _preview = null;
            if (_session.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit did not commit Custom Elbow.");
            _committed = true;
        }

        private void BuildPreview(CustomElbowSettings settings)
        {
            // The range of 5° to 90° is narrower than the 2° to 95° that RouteRequest accepts, so
            // this check is the one that decides.
            if (!NetMath.IsFinite(settings.BendAngle) || settings.BendAngle < 5 ||
                settings.BendAngle > 90)
                throw new InvalidOperationException("Enter a bend angle from 5° to 90°.");
            // Custom is not one of the named directions, so Resolve uses the bearing passed here,
            // 0. Only the bend angle and the axial rotation vary.
            var direction = new RouteRequest(RoutingDirection.Custom, settings.LengthMillimeters,
                settings.BendAngle, 0, false, settings.AxialRotation)
                .Resolve(_frame);
            var pipeLength = UnitUtils.ConvertToInternalUnits(settings.LengthMillimeters,
                UnitTypeId.Millimeters);
            // Both checks run before any group is opened, so bad input leaves nothing to roll
            // back.
            if (!NetMath.IsFinite(pipeLength) ||
                pipeLength <= _document.Application.ShortCurveTolerance)
                throw new InvalidOperationException(
                    "Enter a pipe length above Revit's minimum curve length.");
            // After a successful build this group is left started. Commit or ClearPreview finishes
            // it later.
            _preview = new TransactionGroup(_document, "Custom Elbow preview");
            if (_preview.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Could not start the preview.");
            // The using disposes the transaction on every path, including the throws further down
            // that leave it uncommitted.
            using var transaction = new Transaction(_document, "Create Custom Elbow");
            transaction.Start();
            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
                .SetFailuresPreprocessor(new RouteFailures()).SetClearAfterRollback(true));
            // The pipe is fetched again by id because a rollback of an earlier preview may have
            // replaced the element objects.
            var source = (Pipe)_document.GetElement(_sourceId);
            var endpoint = ConnectorUtils.FindOpenEndNear(source, _frame.Origin, .0001)
                ?? throw new InvalidOperationException("The selected endpoint is no longer open.");
            var oldCurve = ((LocationCurve)source.Location).Curve;
            // Whichever curve end is nearer the picked origin counts as picked. The other end is
            // recorded so the code can later check that it did not move.
            var startIsPicked = oldCurve.GetEndPoint(0).DistanceTo(_frame.Origin) <=
                oldCurve.GetEndPoint(1).DistanceTo(_frame.Origin);
            var preservedEnd = startIsPicked ? oldCurve.GetEndPoint(1) : oldCurve.GetEndPoint(0);
            var systemTypeId = source.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)
                ?.AsElementId() ?? ElementId.InvalidElementId;
            if (systemTypeId.Equals(ElementId.InvalidElementId))
                throw new InvalidOperationException("The selected pipe has no piping system type.");
            var diameter = source.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble();

            // The outgoing pipe starts out longer than requested and is cut back to exactly
            // pipeLength after the elbow has been placed. For example, with a length of 1000 mm
            // and a diameter of 50 mm, 10 × 50 = 500 mm is less than 1000 mm, so the tail is 2000
            // mm.
            var tail = pipeLength + Math.Max(diameter * 10,
                UnitUtils.ConvertToInternalUnits(1000, UnitTypeId.Millimeters));
            var outgoing = Pipe.Create(_document, systemTypeId, source.GetTypeId(),
                ConnectorUtils.GetReferenceLevelId(_document, source, _frame.Origin),
                _frame.Origin, _frame.Origin + direction.Multiply(tail));
            var outDiameter = outgoing.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            // The diameter is written only when it differs by more than 1e-9 feet. A failed Set
            // aborts the build.
            if (Math.Abs(outDiameter.AsDouble() - diameter) > 1e-9 && !outDiameter.Set(diameter))
                throw new InvalidOperationException("Could not match the selected pipe diameter.");
            // Regenerate so the new pipe's connectors are available to the searches below.
            _document.Regenerate();

            // The open end is looked up again after regeneration instead of reusing the connector
            // found earlier.
            endpoint = ConnectorUtils.FindOpenEndNear(source, _frame.Origin, .0001)
                ?? throw new InvalidOperationException("The source endpoint moved unexpectedly.");
            var outEnd = ConnectorUtils.FindOpenEndNear(outgoing, _frame.Origin, .0001)
                ?? throw new InvalidOperationException("The outgoing pipe endpoint is unavailable.");
            FamilyInstance fitting;
            // Any Revit failure is rethrown with a hint about routing preferences, and the
            // original exception is kept as the inner exception.
            try { fitting = _document.Create.NewElbowFitting(endpoint, outEnd); }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Check the pipe type's elbow routing preferences and support for {settings.BendAngle:0.###}° at this diameter. {ex.Message}",
                    ex);
            }
            _document.Regenerate();
            var mechanicalFitting = fitting.MEPModel as MechanicalFitting;
            if (mechanicalFitting == null || mechanicalFitting.PartType != PartType.Elbow)
                throw new InvalidOperationException("Revit did not create an elbow fitting.");
            // Measure the movable downstream end after Revit snaps it to the fitting.
            var free = ConnectorUtils.GetOpenEndConnectors(outgoing).SingleOrDefault()
                ?? throw new InvalidOperationException("The outgoing pipe must have one free endpoint.");
            // The curve end nearest the free connector is the run end. The other end sits at the
            // fitting.
            var outgoingCurve = ((LocationCurve)outgoing.Location).Curve;
            var runEndIndex = outgoingCurve.GetEndPoint(0).DistanceTo(free.Origin) <
                outgoingCurve.GetEndPoint(1).DistanceTo(free.Origin) ? 0 : 1;
            var outgoingStart = outgoingCurve.GetEndPoint(1 - runEndIndex);
            // The direction from the fitting end to the free end must match the requested
            // direction to within a dot product of 1 − 1e-8.
            if ((free.Origin - outgoingStart).Normalize().DotProduct(direction) < 1 - 1e-8)
                throw new InvalidOperationException("The fitting changed the requested elbow direction.");
            // The curve is rebuilt from the fitting-side end so its length is exactly pipeLength.
            // The original end order is kept.
            var final = outgoingStart + direction.Multiply(pipeLength);
            ((LocationCurve)outgoing.Location).Curve = runEndIndex == 0
                ? Line.CreateBound(final, outgoingStart) : Line.CreateBound(outgoingStart, final);
            _document.Regenerate();
            var ends = mechanicalFitting.ConnectorManager.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType == ConnectorType.End).ToArray();
            if (!ConnectsTo(source.Id) ||
                !ConnectsTo(outgoing.Id))
                throw new InvalidOperationException("The elbow must connect both pipes.");
            // The free end must now be at final, and the length must match to within 1e-6 feet.
            if (ConnectorUtils.FindOpenEndNear(outgoing, final, .0001) == null ||
                Math.Abs(((LocationCurve)outgoing.Location).Curve.Length - pipeLength) > 1e-6)
                throw new InvalidOperationException(
                    "Revit did not retain the requested outgoing pipe length.");
            // The far end of the source pipe must still be one of its endpoints.
            var preservedCurve = ((LocationCurve)source.Location).Curve;
            var preservedDistance = Math.Min(preservedCurve.GetEndPoint(0).DistanceTo(preservedEnd),
                preservedCurve.GetEndPoint(1).DistanceTo(preservedEnd));
            if (preservedDistance > 1e-6)
                throw new InvalidOperationException(
                    "The preview would move the other end of the selected pipe.");
            // The endpoint farther from the preserved end is the moved one. The vector from the
            // preserved end to it must still point along the outward forward direction.
            var movedEnd = preservedCurve.GetEndPoint(0).DistanceTo(preservedEnd) >
                preservedCurve.GetEndPoint(1).DistanceTo(preservedEnd) ?
                preservedCurve.GetEndPoint(0) : preservedCurve.GetEndPoint(1);
            if ((movedEnd - preservedEnd).Normalize().DotProduct(_frame.Forward) <
                1 - 1e-8)
                throw new InvalidOperationException(
                    "The preview would rotate the selected pipe.");
            // If the commit fails, the nested group is still started. Preview's catch then rolls
            // it back through ClearPreview.
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(
                    "Revit rejected the elbow. Check fitting angle, size and available pipe length.");
            // The ids are published only after a successful commit. ClearPreview resets them.
            ElbowId = fitting.Id;
            PipeId = outgoing.Id;

            // True when one of the fitting's ends is connected to the given element.
            bool ConnectsTo(ElementId id) =>
                ends.Any(c =>
                    c.AllRefs.Cast<Connector>().Any(r => r.Owner.Id.Equals(id) && c.IsConnectedTo(r)));
        }

        private void ClearPreview()
        {
            if (_preview != null)
            {
                // After Commit, _preview is already null. A group that is no longer started is
                // only disposed.
                if (_preview.GetStatus() == TransactionStatus.Started) _preview.RollBack();
                _preview.Dispose();
                _preview = null;
            }
            ElbowId = null;
            PipeId = null;
        }

        public void Dispose()
        {
            // Repeated calls do nothing. The preview is cleared before the session so the nested
            // group is finished first.
            if (_disposed) return;
            _disposed = true;
            ClearPreview();
            if (!_committed && _session.GetStatus() == TransactionStatus.Started) _session.RollBack();
            _session.Dispose();
        }
    }
}
