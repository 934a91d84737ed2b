using Autodesk.Revit.UI;
using Talvinia.AvoidMepClash.Commands;

namespace Talvinia.AvoidMepClash;

/// <summary>Adds this add-in's buttons to the shared "Talvinia Tools" tab, "MEP" panel.</summary>
public sealed class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        // Another Talvinia add-in may have made the tab and panel already.
        try { application.CreateRibbonTab("Talvinia Tools"); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }
        var panel = application.GetRibbonPanels("Talvinia Tools").FirstOrDefault(p => p.Name == "MEP")
            ?? application.CreateRibbonPanel("Talvinia Tools", "MEP");
        var assembly = typeof(App).Assembly.Location;
        panel.AddItem(new PushButtonData("Talvinia_AvoidMepClash", "Avoid\nClash", assembly, typeof(AvoidMepClashCommand).FullName));
        panel.AddItem(new PushButtonData("Talvinia_AvoidMepClashSettings", "Avoid Clash\nSettings", assembly, typeof(SettingsCommand).FullName));
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;
}
