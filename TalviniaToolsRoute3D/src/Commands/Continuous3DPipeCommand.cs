/*
 * Runs 3D Route. It passes the licence gate, picks a pipe near its open end, and hands that pipe
 * and connector to the shared routing controller, which opens the palette.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.Tools.Route3D.Infrastructure;

namespace Talvinia.Tools.Route3D.Commands;

/// <summary>3D Route: continue a picked pipe from its open end with the routing palette.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class Continuous3DPipeCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A refused licence returns Cancelled. A cancelled pick or a pipe with no open end returns
        // Failed with Pick's message.
        if (!OpenEndPick.Licensed()) return Result.Cancelled;
        var application = commandData.Application;
        if (OpenEndPick.Pick(application.ActiveUIDocument!, ref message) is not { } picked) return Result.Failed;
        ContinuousRoutingController.Instance.Start(application, picked.Pipe, picked.Connector);
        return Result.Succeeded;
    }
}
