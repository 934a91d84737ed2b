/*
 * Exercises the pipe-reroute workflow on small Revit models: clash finding across host and linked
 * documents, the selection filters used to pick runs and obstacles, source validation, and saving
 * and loading settings. Each test builds its own document through PipeRun and Box, imported
 * statically from AvoidMepClashModel, so models are not shared between tests. The settings test is
 * the exception, because it works on a file on disk that UseFreshSettingsFile resets first.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Talvinia.AvoidMepClash.Revit;
using Talvinia.AvoidMepClash.Workflow.Core;
using Talvinia.AvoidMepClash.Workflow.Models;
using Xunit;
using static Talvinia.Tests.AvoidMepClashModel;

namespace Talvinia.Tests;

/// <summary>
/// xUnit runs the tests of one named collection one after another, so these tests never overlap,
/// including on the settings file.
/// </summary>
[Collection("AvoidMepClash")]
public class AvoidMepClashTests {
    [Fact]
    public void FindClashesFindsHostAndLinkedObstaclesThatCrossThePipe() {
        // Only the document and the pipe from PipeRun are used; the other two values are
        // discarded.
        var (doc, pipe, _, _) = PipeRun();
        // The duct runs along Y from -3 to 3 at X = 10, so it crosses the pipe's line and is
        // expected to be one of the clashes.
        var duct = Duct.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId, pipe.LevelId, new XYZ(10, -3, 0), new XYZ(10, 3, 0));
        // This wall spans Y 4..6, off to the side of the run, so it must not be reported; the
        // expected count of two depends on it.
        Box(doc, BuiltInCategory.OST_Walls, new XYZ(5, 4, -1), new XYZ(6, 6, 1));
        var linked = new Document("Structure");
        // In link coordinates this wall spans X 0..2; the 14-unit translation of the link moves it
        // to X 14..16 in host space, where it crosses the pipe.
        var crossing = Box(linked, BuiltInCategory.OST_Walls, new XYZ(0, -3, -1), new XYZ(2, 3, 1));
        // Without the link's transform this one would sit on the pipe; with it, past its end.
        Box(linked, BuiltInCategory.OST_Walls, new XYZ(9, -3, -1), new XYZ(11, 3, 1));
        var link = doc.AddElement(new RevitLinkInstance(linked, Transform.CreateTranslation(new XYZ(14, 0, 0))) { Name = "Structure.rvt" });

        // Default settings are used, and the helper supplies the categories to search.
        var clashes = new ClashDetectionEngine(doc, new RerouteSettings()).FindClashes(pipe, MepElementHelper.GetTargetCategories());

        // The two clashes are the duct and the moved crossing wall; the side wall and the far
        // linked wall are excluded.
        Assert.Equal(2, clashes.Count);
        Assert.Contains(clashes, c => c.ClashingElementId == duct.Id && !c.IsLinked);
        // Assert.Single with a predicate both checks that exactly one clash is linked and returns
        // that clash.
        var inLink = Assert.Single(clashes, c => c.IsLinked);
        Assert.Equal((crossing.Id, link.Id), (inLink.ClashingElementId, inLink.LinkInstanceId));
        // 15 is the middle of the moved wall's 14..16 span, compared to six decimal places.
        Assert.Equal(15, inLink.ClashPoint.X, 6);
    }

    [Fact]
    public void SelectionFiltersAndValidateSourceAcceptOnlyWhatTheyShould() {
        var (doc, pipe, _, _) = PipeRun();
        var wall = Box(doc, BuiltInCategory.OST_Walls, new XYZ(9, -3, -1), new XYZ(11, 3, 1));
        // Single throws unless exactly one insulation element is attached to the pipe.
        var insulation = doc.GetElement(InsulationLiningBase.GetInsulationIds(doc, pipe.Id).Single())!;
        var runs = new MepCurveSelectionFilter();
        Assert.True(runs.AllowElement(pipe));
        Assert.False(runs.AllowElement(wall));
        // Run picking refuses references even to the pipe itself, so only whole elements can be
        // picked.
        Assert.False(runs.AllowReference(new Reference(pipe), XYZ.Zero));

        // The filter is given the id of the pipe being rerouted, so it can reject that pipe and
        // the insulation attached to it.
        var obstacles = new ObstacleSelectionFilter(doc, pipe.Id);
        Assert.True(obstacles.AllowElement(wall));
        Assert.False(obstacles.AllowElement(pipe));
        Assert.False(obstacles.AllowElement(insulation));
        // The pipe's type element is rejected as well, not only its instance.
        Assert.False(obstacles.AllowElement(doc.GetElement(pipe.GetTypeId())!));
        var linked = new Document("Structure");
        var beam = Box(linked, BuiltInCategory.OST_StructuralFraming, XYZ.Zero, new XYZ(1, 1, 1));
        var link = doc.AddElement(new RevitLinkInstance(linked, Transform.Identity));
        Assert.True(obstacles.AllowElement(link));
        // A link instance with no loaded document is refused; the one with a loaded document above
        // is accepted.
        Assert.False(obstacles.AllowElement(doc.AddElement(new RevitLinkInstance(null, Transform.Identity))));
        // A reference to an element inside the link is accepted, but a plain reference to the link
        // instance itself is not.
        Assert.True(obstacles.AllowReference(Reference.ToLinked(link, beam), XYZ.Zero));
        Assert.False(obstacles.AllowReference(new Reference(link), XYZ.Zero));

        // An unpinned pipe passes without throwing, and pinning the same pipe makes the next call
        // throw.
        RerouteService.ValidateSource(pipe);
        pipe.Pinned = true;
        Assert.Contains("pinned", Assert.Throws<InvalidOperationException>(() => RerouteService.ValidateSource(pipe)).Message);
    }

    [Fact]
    public void SettingsRoundTripAndValidation() {
        // The path is kept so the test can later write broken JSON into the same settings file.
        var path = UseFreshSettingsFile();
        Assert.Null(SettingsService.Load().Warning);
        var saved = new RerouteSettings { Unit = UnitType.Inches, Clearance = 4, TraceAngle = 60, AvoidDirection = AvoidDirection.Up, MinimumLengthMode = MinimumLengthMode.Manual, ManualClearanceFeet = 0.5, ManualOffsetDistance = 3 };
        SettingsService.Save(saved);
        var (loaded, warning) = SettingsService.Load();
        Assert.Null(warning);
        Assert.Equal((UnitType.Inches, 4.0, 60.0, AvoidDirection.Up, MinimumLengthMode.Manual, (double?)0.5), (loaded.Unit, loaded.Clearance, loaded.TraceAngle, loaded.AvoidDirection, loaded.MinimumLengthMode, loaded.ManualClearanceFeet));
        // ManualOffsetDistance was saved as 3 but comes back null, so it does not survive the
        // round trip.
        Assert.Null(loaded.ManualOffsetDistance);

        // When the file holds broken JSON, Load still returns settings and a warning; the trace
        // angle falls back to 45.
        File.WriteAllText(path, "{ not json");
        (loaded, warning) = SettingsService.Load();
        Assert.NotNull(warning);
        Assert.Equal(45, loaded.TraceAngle);

        // 0.5, 91 and NaN all fail Validate, while the 60 saved above passes.
        foreach (var angle in new[] { 0.5, 91, double.NaN })
            Assert.Throws<ArgumentException>(() => new RerouteSettings { TraceAngle = angle }.Validate());
        // Save validates before writing, so an angle of 0 throws instead of being stored.
        Assert.Throws<ArgumentException>(() => SettingsService.Save(new RerouteSettings { TraceAngle = 0 }));
    }
}
