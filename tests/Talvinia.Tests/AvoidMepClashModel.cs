using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Talvinia.AvoidMepClash.Workflow.Core;

namespace Talvinia.Tests;

/// <summary>Small host models for the AvoidMepClash tests, built on the host stand-in.</summary>
internal static class AvoidMepClashModel {
    /// <summary>
    /// A workshared model with an insulated 0.5 ft pipe from the origin along X, in workset 7 and
    /// the first of two phases, joined at each end to a 5 ft peer pipe.
    /// </summary>
    public static (Document Doc, Pipe Pipe, Pipe Before, Pipe After) PipeRun(double length = 20) {
        var doc = new Document { IsWorkshared = true };
        var level = Level.Create(doc, 0);
        var pipeType = doc.AddElement(new ElementType { Name = "Steel" });
        var system = doc.AddElement(new ElementType { Name = "Hydronic Supply" });
        var existing = doc.AddElement(new Phase { Name = "Existing" });
        doc.AddElement(new Phase { Name = "New Construction" });
        Pipe Make(XYZ a, XYZ b) {
            var pipe = Pipe.Create(doc, system.Id, pipeType.Id, level.Id, a, b);
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)!.Set(0.5);
            return pipe;
        }
        var before = Make(new XYZ(-5, 0, 0), XYZ.Zero);
        var run = Make(XYZ.Zero, new XYZ(length, 0, 0));
        var after = Make(new XYZ(length, 0, 0), new XYZ(length + 5, 0, 0));
        run.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)!.Set(7);
        run.CreatedPhaseId = existing.Id;
        PipeInsulation.Create(doc, run.Id, doc.AddElement(new ElementType { Name = "Foam" }).Id, 0.1);
        before.ConnectorManager.Lookup(1)!.ConnectTo(run.ConnectorManager.Lookup(0)!);
        run.ConnectorManager.Lookup(1)!.ConnectTo(after.ConnectorManager.Lookup(0)!);
        return (doc, run, before, after);
    }

    public static Element Box(Document doc, BuiltInCategory category, XYZ min, XYZ max)
        => doc.AddElement(new Element { Name = category.ToString(), Category = doc.GetCategory(category), BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } });

    /// <summary>Points SettingsService at a fresh file in a temporary folder.</summary>
    public static string UseFreshSettingsFile()
        => SettingsService.FilePath = Path.Combine(Path.GetTempPath(), "talvinia-tests-" + Guid.NewGuid().ToString("N"), "settings.json");
}
