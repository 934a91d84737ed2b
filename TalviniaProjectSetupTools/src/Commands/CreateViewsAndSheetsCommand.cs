/*
 * Revit external command that opens the project-setup WPF window as a modal dialog for the active
 * project document. It first rejects a missing or family document with a message. It then requires
 * LicensingManager.EnsureLicense to return true before building the window from both the Document
 * and the UIDocument. Exceptions end the command as Failed, with their text as the message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.UI;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Commands;

[Transaction(TransactionMode.Manual)]
public class CreateViewsAndSheetsCommand : IExternalCommand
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
            // A false result ends the command as Cancelled without opening the window.
            if (!Talvinia.ProjectSetupTools.LicensingManager.EnsureLicense(true)) return Result.Cancelled;
            var window = new ProjectSetupWindow(doc, uiDoc);
            WpfDialogUtils.AttachToRevit(window, uiApp.MainWindowHandle);
            // Blocks until the window closes; Succeeded is returned afterwards regardless of what
            // the window did.
            window.ShowDialog();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
