using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Selection;
using Talvinia.Tools.Route3D.UI;

namespace Talvinia.Tools.Route3D.Commands;

/// <summary>
/// What both commands do first: the licence gate, then a picked pipe and its open end nearest
/// the pick.
/// </summary>
internal static class OpenEndPick
{
    /// <summary>
    /// A licence or the running trial lets the command on; otherwise the licence window decides.
    /// </summary>
    public static bool Licensed() => LicensingManager.IsUsable || Prompt();

    /// <summary>Not inlined, so the licence window's types load only when the gate asks it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Prompt() => LicenseUi.EnsureOrPrompt();

    /// <summary>Null when the pick is cancelled or the pipe has no open end (message says which).</summary>
    public static (Pipe Pipe, Connector Connector)? Pick(UIDocument uiDocument, ref string message)
    {
        Reference picked;
        try
        {
            picked = uiDocument.Selection.PickObject(ObjectType.PointOnElement, new PipeSelectionFilter(),
                "Pick a pipe near the open end to continue");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            message = "No pipe was picked.";
            return null;
        }
        var pipe = (Pipe)uiDocument.Document.GetElement(picked)!;
        var connector = ConnectorUtils.FindNearestOpenEndConnector(pipe, picked.GlobalPoint!);
        if (connector is null)
        {
            message = "The picked pipe has no open end.";
            return null;
        }
        return (pipe, connector);
    }
}
