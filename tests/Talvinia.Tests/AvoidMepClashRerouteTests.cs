using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Talvinia.AvoidMepClash.Commands;
using Talvinia.AvoidMepClash.Revit;
using Talvinia.AvoidMepClash.Workflow.Core;
using Talvinia.AvoidMepClash.Workflow.Models;
using Xunit;
using static Talvinia.Tests.AvoidMepClashModel;

namespace Talvinia.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time. These tests share SettingsService's static file
/// path, which UseFreshSettingsFile reassigns.
/// </summary>
[Collection("AvoidMepClash")]
public class AvoidMepClashRerouteTests {
    /// <summary>
    /// The queued reference stands in for the user's click, so the command's pick returns the given
    /// element. The returned message is whatever the command writes through ref.
    /// </summary>
    private static (Result Result, string Message) RunCommand(Document doc, Element picked) {
        var app = new UIApplication(doc);
        app.ActiveUIDocument!.Selection.QueuedPicks.Enqueue(new Reference(picked));
        var message = "";
        var result = new AvoidMepClashCommand().Execute(new ExternalCommandData(app), ref message, new ElementSet());
        return (result, message);
    }

    /// <summary>
    /// Writes one line per element with its id, curve end points, phase, workset and the owners of
    /// its connectors' links. Equal snapshots before and after a run show that nothing was added,
    /// removed, moved or reconnected.
    /// </summary>
    private static string Snapshot(Document doc) => string.Join("\n", doc.Elements.Select(e =>
        $"{e.Id} {(e.Location as LocationCurve)?.Curve.GetEndPoint(0)} {(e.Location as LocationCurve)?.Curve.GetEndPoint(1)} {e.CreatedPhaseId} {e.WorksetId.IntegerValue} " +
        string.Join(",", (e as MEPCurve)?.ConnectorManager.Connectors.SelectMany(c => c.AllRefs).Select(r => r.Owner.Id) ?? [])));

    [Fact]
    public void RerouteReplacesThePipeWithFiveClearLegsAndFourElbowsKeepingItsProperties() {
        UseFreshSettingsFile();
        var (doc, pipe, before, after) = PipeRun();
        var beam = Box(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(9, -3, -1), new XYZ(11, 3, 1));
        // These values are read before the command runs because it deletes the original pipe, so
        // afterwards they can only be compared from these copies.
        var (type, system, phase) = (pipe.GetTypeId(), pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)!.AsElementId(), pipe.CreatedPhaseId);
        Assert.Equal(system, MepElementHelper.GetMepElementInfo(pipe)!.SystemTypeId);

        Assert.Equal(Result.Succeeded, RunCommand(doc, pipe).Result);

        Assert.False(pipe.IsValidObject);
        var legs = doc.Elements.OfType<Pipe>().Except([before, after]).ToList();
        var elbows = doc.Elements.OfType<FamilyInstance>().ToList();
        Assert.Equal((5, 4), (legs.Count, elbows.Count));
        var obstacle = new Outline(beam.BoundingBox!.Min, beam.BoundingBox.Max);
        // With tolerance 0, no element except the beam may touch the beam's box, and that includes
        // the old neighbour pipes.
        Assert.DoesNotContain(doc.Elements.Where(e => e != beam), e => e.get_BoundingBox(null) is { } b && obstacle.Intersects(new Outline(b.Min, b.Max), 0));
        // Every new leg and elbow must carry the original phase, workset 7 and exactly one
        // insulation.
        foreach (var part in legs.Concat<Element>(elbows))
            Assert.Equal((phase, 7, 1), (part.CreatedPhaseId, part.WorksetId.IntegerValue, InsulationLiningBase.GetInsulationIds(doc, part.Id).Count));
        foreach (var leg in legs)
            Assert.Equal((type, system, 0.5), (leg.GetTypeId(), leg.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)!.AsElementId(), leg.Diameter));
        Assert.Contains(legs, leg => leg.ConnectorManager.Lookup(0)!.IsConnectedTo(before.ConnectorManager.Lookup(1)!));
        Assert.Contains(legs, leg => leg.ConnectorManager.Lookup(1)!.IsConnectedTo(after.ConnectorManager.Lookup(0)!));
    }

    [Fact]
    public void ARouteThatCannotBeBuiltLeavesTheModelAsItWas() {
        // Too short a run to plan a bypass at all.
        UseFreshSettingsFile();
        var (doc, pipe, _, _) = PipeRun(length: 3);
        Box(doc, BuiltInCategory.OST_Walls, new XYZ(1, -3, -1), new XYZ(2, 3, 1));
        var was = Snapshot(doc);
        var (result, message) = RunCommand(doc, pipe);
        // One tuple assertion checks both that the command failed and that the model snapshot is
        // unchanged.
        Assert.Equal((Result.Failed, was), (result, Snapshot(doc)));
        Assert.Contains("straight length", message);

        // A plan whose ramps are too short for the elbows fails half-way through the edit.
        SettingsService.Save(new RerouteSettings { AvoidDirection = AvoidDirection.Up, MinimumLengthMode = MinimumLengthMode.Manual, ManualClearanceFeet = 0.1, ManualMinimumLengthFeet = 0.05 });
        (doc, pipe, _, _) = PipeRun();
        Box(doc, BuiltInCategory.OST_Walls, new XYZ(9, -3, -1), new XYZ(11, 3, -0.3));
        was = Snapshot(doc);
        (result, message) = RunCommand(doc, pipe);
        Assert.Equal((Result.Failed, was), (result, Snapshot(doc)));
        Assert.Contains("elbow", message);
    }

    [Fact]
    public void ManualDirectionUsesTheFixedOffsetInFeet() {
        // 609.6 mm / 304.8 = 2 ft and 24 in / 12 = 2 ft, so both cases must plan the same 2 ft
        // offset.
        foreach (var (unit, offset) in new[] { (UnitType.Millimeters, 609.6), (UnitType.Inches, 24.0) }) {
            var (doc, pipe, _, _) = PipeRun();
            var beam = Box(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(9, -3, -1), new XYZ(11, 3, 1));
            var settings = new RerouteSettings { Unit = unit, AvoidDirection = AvoidDirection.Manual, ManualOffsetDistance = offset };
            var obstacles = new[] { ObstacleGeometry.FromReference(doc, new Reference(beam)) };

            var plan = AvoidMepClashCommand.PlanReroute(doc, pipe, settings, obstacles, AvoidDirection.Up, out var request);
            RerouteService.Reroute(doc, plan, request, new ClashDetectionEngine(doc, settings));

            Assert.Equal(2.0, plan.OffsetDistance, 9);
            // The original run lies at z = 0, so the single pipe with both ends at z = 2 is the
            // leg lifted by the 2 ft offset.
            Assert.Single(doc.Elements.OfType<Pipe>(), p => ((LocationCurve)p.Location!).Curve is var c && Math.Abs(c.GetEndPoint(0).Z - 2) < 1e-9 && Math.Abs(c.GetEndPoint(1).Z - 2) < 1e-9);
        }
    }
}
