/*
 * Revit external command that opens the copy-items WPF window as a modal dialog over the Revit
 * main window for the active project. It cancels with a message when no document is open or the
 * active one is a family document. Any exception becomes a Failed result, with the exception text
 * handed back through message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.UI;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Commands;

/// <summary>
/// Manual mode means Revit opens no transaction around Execute, so any model change must start its
/// own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CopyItemsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            if (uiDoc == null)
            {
                TaskDialog.Show("Talvinia Tools", "Please open a project document first.");
                return Result.Cancelled;
            }

            Document doc = uiDoc.Document;

            if (doc == null || doc.IsFamilyDocument)
            {
                TaskDialog.Show("Talvinia Tools", "This tool works only in a project document.");
                return Result.Cancelled;
            }
            
            // Nothing here checks a result from this call, so the window opens after it unless it
            // throws.
            LicensingManager.EnsureTrialClock();
            var window = new CopyItemsWindow(uiDoc);
            WpfDialogUtils.AttachToRevit(window, uiApp.MainWindowHandle);
            // ShowDialog blocks until the window closes, so Succeeded is returned only then,
            // whatever the user did inside.
            window.ShowDialog();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // On a Failed result Revit shows this text to the user.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
