/*
 * Runs Custom Elbow. It passes the licence gate, picks an open pipe end, and shows a modal dialog
 * over a session built from that pipe and connector. The command reports Succeeded only when the
 * dialog returns true.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.UI;

namespace Talvinia.Tools.Route3D.Commands;

/// <summary>
/// Custom Elbow: an elbow and pipe at a picked open end, previewed from the dialog; OK keeps them,
/// Cancel or closing rolls them back.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CustomElbowCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!OpenEndPick.Licensed()) return Result.Cancelled;
        var application = commandData.Application;
        var document = application.ActiveUIDocument!.Document;
        if (OpenEndPick.Pick(application.ActiveUIDocument!, ref message) is not { } picked) return Result.Failed;
        // This is a using declaration, so the session is disposed when Execute returns, after the
        // dialog has closed.
        using var session = new CustomElbowSession(document, picked.Pipe, picked.Connector);
        return ShowDialog(application, session, LengthDisplay.FromProject(document))
            ? Result.Succeeded : Result.Cancelled;
    }

    private static bool ShowDialog(UIApplication application, CustomElbowSession session, LengthDisplay lengthDisplay)
    {
        var dialog = new CustomElbowWindow(session, lengthDisplay);
        // Setting the host's main window as owner keeps the dialog in front of it.
        new WindowInteropHelper(dialog).Owner = application.MainWindowHandle;
        // ShowDialog returns a nullable bool. False and null both count as cancel.
        return dialog.ShowDialog() == true;
    }
}
