/*
 * Queues routing requests and preview adjustments from the UI and runs them through one Revit
 * external event. At most one request and one adjustment wait at a time; Execute takes and clears
 * both, applies the adjustment first and then the request. Initialize must run before any request
 * is made.
 */
using Talvinia.Tools.Route3D.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Talvinia.Tools.Route3D.UI;
namespace Talvinia.Tools.Route3D.Infrastructure;

internal sealed class RouteEventHandler : IExternalEventHandler
{
    private RouteRequest? _pending; private RouteRequest? _pendingPreview; private ExternalEvent? _event;
    private bool _executing;

    public void Initialize() => _event = ExternalEvent.Create(this);

    public void Dispose() { _event?.Dispose(); _event = null; Clear(); }

    public void Clear()
    {
        _pending = null;
        _pendingPreview = null;
    }

    public bool Request(RouteRequest request)
    {
        // && binds tighter than ||, so a Stop request replaces a waiting request, while other
        // directions are refused while one waits.
        if (_event is null || _executing || _pending is not null &&
            request.Direction != RoutingDirection.Stop)
        {
            Log.Write("Route request ignored: event unavailable or action pending");
            return false;
        }
        _pending = request;
        // An Undo drops any waiting adjustment so that it is not applied first.
        if (request.Direction == RoutingDirection.Undo) _pendingPreview = null;
        return Raise();
    }

    public void RequestAdjustment(RouteRequest settings)
    {
        if (_event is null || _executing || _pending is not null) return;
        _pendingPreview = settings;
        Raise();
    }

    private bool Raise()
    {
        if (_event is null) return false;
        // If the event is already queued, the newly stored work is taken up by that run.
        if (_event.IsPending) return true;
        var result = _event.Raise();
        if (result is not (ExternalEventRequest.Accepted or ExternalEventRequest.Pending))
        { Log.Write($"Route event rejected: {result}"); Clear(); return false; }
        return true;
    }

    public void Execute(UIApplication app)
    {
        // Both slots are cleared before running. _executing makes both request methods refuse new
        // work until finally resets it.
        RouteRequest? request = _pending; RouteRequest? preview = _pendingPreview; Clear(); _executing = true;
        try
        {
            // A failed adjustment skips the request unless the request is Stop.
            if (preview is not null &&
                !ContinuousRoutingController.Instance.AdjustGenerated(app, preview) &&
                request?.Direction != RoutingDirection.Stop) return;
            if (request is null) return;
            Log.Write($"Route request: {request}");
            ContinuousRoutingController.Instance.Execute(app, request);
        }
        catch (Exception error)
        { Log.Write(error.ToString()); TaskDialog.Show("Talvinia Tools - 3D Route",
            "Routing failed: " + error.Message + "\n\nDetails: " +
            Log.FilePath); }
        finally { _executing = false; }
    }

    public string GetName() => "Talvinia 3D Route";
}
