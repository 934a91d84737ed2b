using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.AvoidMepClash.Revit;
using Talvinia.AvoidMepClash.Workflow.Core;
using Talvinia.AvoidMepClash.Workflow.Models;
using Talvinia.AvoidMepClash.Workflow.UI;

namespace Talvinia.AvoidMepClash.Commands;

/// <summary>Opens the settings window with the saved settings, in the project's length units.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class SettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var (settings, warning) = SettingsService.Load();
        var units = commandData.Application.ActiveUIDocument?.Document is { } doc
            ? ProjectLengthUnits.For(doc)
            : LengthDisplay.Decimal("Millimeters", 304.8);
        return ShowSettings(settings, units, warning) ? Result.Succeeded : Result.Cancelled;
    }

    static bool ShowSettings(RerouteSettings settings, LengthDisplay units, string? warning)
        => new SettingsWindow(settings, units, warning).ShowDialog() == true;
}
