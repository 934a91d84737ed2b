using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Graphics;
using Talvinia.Tools.Route3D.UI;

namespace Talvinia.Tools.Route3D.Infrastructure;

/// <summary>
/// The one 3D Route session: the frame at the open end, the segments generated so far, and the
/// palette, compass, in-canvas markers and mouse input that drive it. Every palette, compass and
/// marker call sits in a small method of its own and runs only while the palette exists.
/// </summary>
internal sealed class ContinuousRoutingController
{
    public static ContinuousRoutingController Instance { get; } = new();

    /// <summary>The palette window and the mouse input on the host's view.</summary>
    private sealed class Palette
    {
        public RouteWindow? Window;
        public CompassMouseInput? Mouse;
    }

    /// <summary>
    /// One generated step: the frame it started from, the request it was built from (its length,
    /// bend and axial values are updated by live edits), what it placed, and the line of the pipe
    /// it continued before an elbow trimmed that pipe's end.
    /// </summary>
    private sealed record Segment(RoutingFrame Before, RouteRequest Request, ElementId? ElbowId, ElementId PipeId, Curve SourceCurve);

    /// <summary>
    /// In-canvas marker labels in the order they are placed; cardinal-N and split-N sit on the rim at
    /// bearings 90N and 90N + 45.
    /// </summary>
    private static readonly string[] MarkerLabels =
        { "forward", "cardinal-0", "split-0", "cardinal-1", "split-1", "cardinal-2", "split-2", "cardinal-3", "split-3", "length" };
    private static readonly RoutingDirection[] Cardinals =
        { RoutingDirection.Right, RoutingDirection.Up, RoutingDirection.Left, RoutingDirection.Down };

    private Document? _document;
    private ElementId? _viewId;
    private ElementId? _sourceId;
    private RoutingFrame? _frame;
    private readonly List<Segment> _history = new();
    /// <summary>
    /// Null unless the palette was opened; holds the WPF-typed parts so that this class loads
    /// where WPF does not.
    /// </summary>
    private Palette? _palette;
    /// <summary>The host application the palette's session was started from.</summary>
    private UIApplication? _app;
    private readonly Dictionary<int, string> _controls = new();

    public RouteEventHandler Events { get; } = new();

    public RoutingFrame? Frame => _frame;

    /// <summary>The compass radius in feet.</summary>
    private static double Radius => UnitUtils.ConvertToInternalUnits(600, UnitTypeId.Millimeters);

    /// <summary>
    /// Starts a session at the connector (any earlier one ends) without opening the palette.
    /// </summary>
    public void Begin(Document document, ElementId viewId, Pipe pipe, Connector connector)
    {
        Stop("Restart");
        _document = document;
        _viewId = viewId;
        _sourceId = pipe.Id;
        // Built as CustomElbowSession builds its frame: forward out of the pipe, right across it
        // (from Y when the pipe is vertical), up completing the set.
        var forward = ConnectorUtils.GetOutwardDirection(pipe, connector.Origin).Normalize();
        var right = XYZ.BasisZ.CrossProduct(forward);
        if (right.GetLength() < 1e-6) right = XYZ.BasisY.CrossProduct(forward);
        right = right.Normalize();
        _frame = new RoutingFrame(connector.Origin, forward, right, forward.CrossProduct(right).Normalize());
    }

    /// <summary>The 3D Route command's start: the session, then palette, compass and markers.</summary>
    public void Start(UIApplication app, Pipe pipe, Connector connector)
    {
        var uiDocument = app.ActiveUIDocument!;
        Begin(uiDocument.Document, uiDocument.ActiveView!.Id, pipe, connector);
        _palette = new Palette();
        _app = app;
        OpenPalette(app);
        ShowCompass(app);
    }

    public void Execute(UIApplication app, RouteRequest request)
    {
        if (_document is null || _frame is null) return;
        if (request.Direction == RoutingDirection.Stop) { Stop("Finish"); return; }
        if (request.Direction == RoutingDirection.Undo) Undo();
        else
        {
            var frame = _frame;
            var direction = request.Resolve(frame);
            var length = request.PickLength ? PickLength(app, frame, direction) : request.Length;
            // Esc while picking cancels the placement and leaves the model unchanged.
            if (length is null) return;
            request = request with { Length = length.Value };
            using var transaction = Begin("3D Route");
            var sourceCurve = SourceLocation(_history.Count).Curve;
            var (elbowId, pipe) = Place(frame, request, direction, SourceBefore(_history.Count));
            if (request.PickLength)
            {
                // The picked point is reached from where the new pipe starts, past its elbow.
                var start = ((LocationCurve)pipe.Location!).Curve.GetEndPoint(0);
                request = request with { Length = request.Length - UnitUtils.ConvertFromInternalUnits(start.DistanceTo(frame.Origin), UnitTypeId.Millimeters) };
                if (Feet(request.Length) <= _document.Application.ShortCurveTolerance)
                    throw new InvalidOperationException("Click beyond the elbow, along the guide.");
            }
            var end = SetLength(pipe, direction, Feet(request.Length));
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit rejected the route segment.");
            _history.Add(new Segment(frame, request, elbowId, pipe.Id, sourceCurve));
            _frame = Advance(frame, direction, end, request.AxialRotation);
        }
        Refresh(app);
    }

    /// <summary>
    /// Live edit of the last generated segment: a new length moves its free end; a new bend
    /// rebuilds elbow and pipe from the frame the segment started at; a new axial rotation alone
    /// turns them in place about the incoming axis by the wrapped delta.
    /// </summary>
    public bool AdjustGenerated(UIApplication app, RouteRequest request)
    {
        if (_document is null || _history.Count == 0) return false;
        var last = _history[_history.Count - 1];
        var hasElbow = last.ElbowId is not null;
        var changed = last.Request with
        {
            Length = request.Length,
            BendAngle = hasElbow ? request.BendAngle : last.Request.BendAngle,
            AxialRotation = hasElbow ? request.AxialRotation : last.Request.AxialRotation
        };
        if (changed == last.Request) return true;
        try
        {
            var direction = changed.Resolve(last.Before);
            using var transaction = Begin("3D Route adjust");
            var pipe = (Pipe)_document.GetElement(last.PipeId)!;
            var elbowId = last.ElbowId;
            if (changed.BendAngle != last.Request.BendAngle)
            {
                Remove(last, _history.Count - 1);
                (elbowId, pipe) = Place(last.Before, changed, direction, SourceBefore(_history.Count - 1));
            }
            else if (changed.AxialRotation != last.Request.AxialRotation)
            {
                var axis = Line.CreateBound(last.Before.Origin, last.Before.Origin + last.Before.Forward);
                var angle = CompassFrameMath.AxialDeltaRadians(last.Request.AxialRotation, changed.AxialRotation);
                ElementTransformUtils.RotateElement(_document, elbowId!, axis, angle);
                ElementTransformUtils.RotateElement(_document, pipe.Id, axis, angle);
            }
            var end = SetLength(pipe, direction, Feet(changed.Length));
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit rejected the change to the last segment.");
            _history[_history.Count - 1] = last with { Request = changed, ElbowId = elbowId, PipeId = pipe.Id };
            _frame = Advance(last.Before, direction, end, changed.AxialRotation);
            Refresh(app);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"3D Route adjustment rejected: {ex}");
            if (_palette is not null) ShowStatus(ex.Message);
            return false;
        }
    }

    /// <summary>Maps a clicked in-canvas marker to its direction, or to picking the last length.</summary>
    public void HandleControlClick(Document document, int index)
    {
        if (_palette is null || !document.Equals(_document) || !_controls.TryGetValue(index, out var label)) return;
        if (label == "length")
        {
            // Measured from where the last pipe starts (after its elbow), along its run.
            var app = _app!;
            var last = _history[_history.Count - 1];
            var start = _frame!.Origin - _frame.Forward.Multiply(Feet(last.Request.Length));
            if (PickLength(app, last.Before with { Origin = start }, _frame.Forward) is { } length)
                AdjustGenerated(app, last.Request with { Length = length });
            return;
        }
        var quarter = label == "forward" ? -1 : label[label.Length - 1] - '0';
        RequestFromPalette(label == "forward" ? RoutingDirection.Forward
            : label.StartsWith("cardinal-", StringComparison.Ordinal) ? Cardinals[quarter] : RoutingDirection.Custom,
            quarter * 90 + 45);
    }

    /// <summary>
    /// Runs on idling and view activation: ends the session when its document, view or pipe is gone,
    /// drops segments removed outside the session, and follows the active view of the document.
    /// </summary>
    public void Validate(UIApplication app)
    {
        if (_document is null) return;
        if (!_document.IsValidObject || _document.GetElement(_viewId!) is null ||
            _document.GetElement(_sourceId) is null)
        {
            Stop("Document, view or pipe is gone");
            return;
        }
        var changed = false;
        while (_history.Count > 0 && _document.GetElement(_history[_history.Count - 1].PipeId) is null)
        {
            _frame = _history[_history.Count - 1].Before;
            _history.RemoveAt(_history.Count - 1);
            changed = true;
        }
        var view = app.ActiveUIDocument?.Document.Equals(_document) == true ? app.ActiveUIDocument.ActiveView : null;
        if (view is not null && !view.Id.Equals(_viewId)) { _viewId = view.Id; changed = true; }
        if (changed) Refresh(app);
    }

    public void DocumentClosing(Document document)
    {
        if (document.Equals(_document)) Stop("Document closing");
    }

    public void Stop(string reason)
    {
        if (_document is not null) Log.Write("3D Route stopped: " + reason);
        if (_palette is not null) ClosePalette();
        _palette = null;
        _app = null;
        Events.Clear();
        _document = null;
        _viewId = null;
        _sourceId = null;
        _frame = null;
        _history.Clear();
    }

    private void Undo()
    {
        if (_history.Count == 0) return;
        var last = _history[_history.Count - 1];
        using var transaction = Begin("3D Route undo");
        Remove(last, _history.Count - 1);
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit did not remove the last segment.");
        _history.RemoveAt(_history.Count - 1);
        _frame = last.Before;
    }

    /// <summary>Deletes a segment's elbow and pipe and gives the pipe it continued its line back.</summary>
    private void Remove(Segment segment, int index)
    {
        var ids = new List<ElementId> { segment.PipeId };
        if (segment.ElbowId is not null) ids.Add(segment.ElbowId);
        _document!.Delete(ids);
        SourceLocation(index).Curve = segment.SourceCurve;
    }

    private LocationCurve SourceLocation(int count) => (LocationCurve)_document!.GetElement(SourceBefore(count))!.Location!;

    private Transaction Begin(string name)
    {
        var transaction = new Transaction(_document!, name);
        transaction.Start();
        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
            .SetFailuresPreprocessor(new RouteFailures()).SetClearAfterRollback(true));
        return transaction;
    }

    /// <summary>
    /// Creates the next pipe (type, system, size and level of the pipe it continues) from the frame's
    /// origin, joined by an elbow unless the request is Forward. The pipe is made longer than needed
    /// so the elbow has room; SetLength cuts it back.
    /// </summary>
    private (ElementId? ElbowId, Pipe Pipe) Place(RoutingFrame frame, RouteRequest request, XYZ direction, ElementId sourceId)
    {
        var document = _document!;
        var source = (Pipe)document.GetElement(sourceId)!;
        var endpoint = ConnectorUtils.FindOpenEndNear(source, frame.Origin, .0001)
            ?? throw new InvalidOperationException("The routed end is no longer open.");
        var systemTypeId = source.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)
            ?.AsElementId() ?? ElementId.InvalidElementId;
        if (systemTypeId.Equals(ElementId.InvalidElementId))
            throw new InvalidOperationException("The routed pipe has no piping system type.");
        var diameter = source.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)!.AsDouble();
        var tail = Feet(request.Length) + Math.Max(diameter * 10, Feet(1000));
        var pipe = Pipe.Create(document, systemTypeId, source.GetTypeId(),
            ConnectorUtils.GetReferenceLevelId(document, source, frame.Origin)!,
            frame.Origin, frame.Origin + direction.Multiply(tail));
        var size = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)!;
        if (Math.Abs(size.AsDouble() - diameter) > 1e-9 && !size.Set(diameter))
            throw new InvalidOperationException("Could not match the routed pipe diameter.");
        document.Regenerate();
        var start = ConnectorUtils.FindOpenEndNear(pipe, frame.Origin, .0001)
            ?? throw new InvalidOperationException("The new pipe's start is unavailable.");
        if (request.Direction == RoutingDirection.Forward)
        {
            endpoint.ConnectTo(start);
            return (null, pipe);
        }
        var elbow = document.Create.NewElbowFitting(endpoint, start);
        document.Regenerate();
        return (elbow.Id, pipe);
    }

    /// <summary>
    /// Puts the pipe's free end the given length from its joined end along the direction, and
    /// returns that end.
    /// </summary>
    private static XYZ SetLength(Pipe pipe, XYZ direction, double length)
    {
        var free = ConnectorUtils.GetOpenEndConnectors(pipe).SingleOrDefault()
            ?? throw new InvalidOperationException("The generated pipe must have one free endpoint.");
        var location = (LocationCurve)pipe.Location!;
        var curve = location.Curve;
        var runEndIndex = curve.GetEndPoint(0).DistanceTo(free.Origin) <
            curve.GetEndPoint(1).DistanceTo(free.Origin) ? 0 : 1;
        var start = curve.GetEndPoint(1 - runEndIndex);
        var end = start + direction.Multiply(length);
        location.Curve = runEndIndex == 0 ? Line.CreateBound(end, start) : Line.CreateBound(start, end);
        return end;
    }

    /// <summary>
    /// The frame at the new end: right is rolled by the axial angle about the old forward, then
    /// carried along the bend, so an axial turn turns the whole downstream frame with the segment.
    /// </summary>
    private static RoutingFrame Advance(RoutingFrame before, XYZ direction, XYZ origin, double axial)
    {
        static Vector3D V(XYZ p) => new(p.X, p.Y, p.Z);
        var right = CompassFrameMath.TransportRight(V(before.Forward),
            CompassFrameMath.RollRight(V(before.Right), V(before.Up), axial), V(direction));
        var r = new XYZ(right.X, right.Y, right.Z);
        return new RoutingFrame(origin, direction, r, direction.CrossProduct(r).Normalize());
    }

    /// <summary>
    /// Picks a point ahead along the guide; its distance along the direction is the length in mm,
    /// or null when the pick is cancelled.
    /// </summary>
    private double? PickLength(UIApplication app, RoutingFrame frame, XYZ direction)
    {
        if (_palette is not null) { ShowGuide(app, direction); SetBusy(true); }
        try
        {
            var point = app.ActiveUIDocument!.Selection.PickPoint("Click ahead along the orange guide");
            var length = (point - frame.Origin).DotProduct(direction);
            if (length <= _document!.Application.ShortCurveTolerance)
                throw new InvalidOperationException("Click ahead of the open end, along the guide.");
            return UnitUtils.ConvertFromInternalUnits(length, UnitTypeId.Millimeters);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
        finally { if (_palette is not null) { SetBusy(false); ShowGuide(app, null); } }
    }

    /// <summary>The pipe continued by the segment at this history position.</summary>
    private ElementId SourceBefore(int count) => count > 0 ? _history[count - 1].PipeId : _sourceId!;

    private static double Feet(double millimeters) => UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);

    private void Refresh(UIApplication app)
    {
        if (_palette is null) return;
        UpdatePalette();
        ShowCompass(app);
    }

    // Palette, compass and marker calls: each runs only while the palette exists. Those that act
    // on a canvas click or drag first flush the palette's pending typed values and preview.

    private void OpenPalette(UIApplication app)
    {
        var window = new RouteWindow(r => Events.Request(r), r => Events.RequestAdjustment(r), 1000,
            LengthDisplay.FromProject(_document!));
        new WindowInteropHelper(window).Owner = app.MainWindowHandle;
        var palette = _palette!;
        window.Closed += (_, _) => palette.Window = null;
        palette.Window = window;
        window.Show();
        palette.Mouse = new CompassMouseInput(app.MainWindowHandle, () => palette.Window?.IsEnabled == true, SelectLine, DragEndpoint);
    }

    private void UpdatePalette()
    {
        var last = _history.Count > 0 ? _history[_history.Count - 1] : null;
        _palette!.Window?.SetGeneratedTarget(last?.Request.Length ?? 0, last?.Request.AxialRotation ?? 0,
            last?.Request.BendAngle ?? 90, last is not null, last?.ElbowId is not null);
    }

    private void SetBusy(bool busy) => _palette!.Window?.SetBusy(busy);

    private void ShowStatus(string message) => _palette!.Window?.ShowStatus(message);

    private void RequestFromPalette(RoutingDirection direction, double bearing)
    {
        if (_palette!.Window is not { } window) return;
        try { window.FlushAdjustments(); Events.Request(window.Settings(direction, bearing)); }
        catch (InvalidOperationException ex) { window.ShowStatus(ex.Message); }
    }

    /// <summary>A compass line click: its bend and bearing with the palette's length.</summary>
    private void SelectLine(CompassLinePick pick)
    {
        if (_palette?.Window is not { } window) return;
        try
        {
            window.FlushAdjustments();
            Events.Request(pick.AngleDegrees < 2 ? window.Settings(RoutingDirection.Forward)
                : window.Settings(RoutingDirection.Custom, pick.BearingDegrees) with { BendAngle = pick.AngleDegrees });
        }
        catch (InvalidOperationException ex) { window.ShowStatus(ex.Message); }
    }

    /// <summary>An endpoint drag: the dragged length with the palette's bend and axial values.</summary>
    private void DragEndpoint(EndpointDragUpdate update)
    {
        if (_palette?.Window is not { } window) return;
        try { window.FlushAdjustments(); Events.RequestAdjustment(window.GeneratedSettings(update.LengthMillimeters)); }
        catch (InvalidOperationException ex) { window.ShowStatus(ex.Message); }
    }

    /// <summary>The compass with the guide along the direction, or without a guide.</summary>
    private void ShowGuide(UIApplication app, XYZ? direction)
    {
        WireCompassServer.Instance.Show(_document!, _viewId!, _frame!, Radius, direction, direction is null ? 0 : Radius * 3);
        app.ActiveUIDocument!.RefreshActiveView();
    }

    /// <summary>
    /// Redraws the compass at the frame, places the markers and hands the mouse input the screen
    /// positions it hit-tests.
    /// </summary>
    private void ShowCompass(UIApplication app)
    {
        var frame = _frame!;
        WireCompassServer.Instance.Show(_document!, _viewId!, frame, Radius);
        var manager = TemporaryGraphicsManager.GetTemporaryGraphicsManager(_document!);
        foreach (var index in _controls.Keys) manager.RemoveControl(index);
        _controls.Clear();
        var markers = new List<XYZ>();
        foreach (var label in MarkerLabels)
        {
            if (label == "length" && _history.Count == 0) continue;
            var bearing = label == "forward" || label == "length" ? 0 : (label[label.Length - 1] - '0') * 90 +
                (label[0] == 's' ? 45 : 0);
            var position = label == "forward" ? frame.Origin + frame.Forward.Multiply(Radius)
                : label == "length" ? frame.Origin
                : frame.Origin + (frame.Right.Multiply(Math.Cos(bearing * Math.PI / 180)) +
                    frame.Up.Multiply(Math.Sin(bearing * Math.PI / 180))).Multiply(Radius);
            _controls[manager.AddControl(new InCanvasControlData(RuntimeCompassImageGenerator.CreateMarker(label), position),
                _viewId!)] = label;
            markers.Add(position);
        }
        UpdateSnapshots(app, frame, markers);
        app.ActiveUIDocument!.RefreshActiveView();
    }

    /// <summary>
    /// Projects model points to screen pixels through the view's window rectangle and zoom
    /// corners.
    /// </summary>
    private void UpdateSnapshots(UIApplication app, RoutingFrame frame, List<XYZ> markers)
    {
        if (_palette!.Mouse is not { } mouse) return;
        var uiView = app.ActiveUIDocument!.GetOpenUIViews().FirstOrDefault(v => v.ViewId.Equals(_viewId));
        if (uiView is null || _document!.GetElement(_viewId) is not View view)
        {
            mouse.Snapshot = null;
            mouse.Endpoint = null;
            return;
        }
        var rectangle = uiView.GetWindowRectangle();
        var corners = uiView.GetZoomCorners();
        var diagonal = corners[1] - corners[0];
        var scaleX = (rectangle.Right - rectangle.Left) / diagonal.DotProduct(view.RightDirection);
        var scaleY = (rectangle.Bottom - rectangle.Top) / diagonal.DotProduct(view.UpDirection);
        CompassScreenPoint Screen(XYZ p) => new(rectangle.Left + (p - corners[0]).DotProduct(view.RightDirection) * scaleX,
            rectangle.Bottom - (p - corners[0]).DotProduct(view.UpDirection) * scaleY);
        var radius = Radius;
        mouse.Snapshot = new CompassClickSnapshot(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom,
            c => Screen(frame.Origin + frame.Forward.Multiply(c.Forward * radius) +
                frame.Right.Multiply(c.Right * radius) + frame.Up.Multiply(c.Up * radius)),
            markers.Select(Screen).ToArray());
        if (_history.Count == 0 || _palette.Window is not { } window) { mouse.Endpoint = null; return; }
        var end = Screen(frame.Origin);
        var step = Screen(frame.Origin + frame.Forward.Multiply(Feet(1)));
        mouse.Endpoint = new EndpointDragSnapshot(end, new CompassScreenPoint(step.X - end.X, step.Y - end.Y),
            _history[_history.Count - 1].Request.Length, 1, window.MaximumLengthMillimeters);
    }

    private void ClosePalette()
    {
        _palette!.Mouse?.Dispose();
        _palette.Window?.CloseFromController();
        WireCompassServer.Instance.Clear();
        if (_document is not null && _document.IsValidObject)
        {
            var manager = TemporaryGraphicsManager.GetTemporaryGraphicsManager(_document);
            foreach (var index in _controls.Keys) manager.RemoveControl(index);
        }
        _controls.Clear();
    }
}
