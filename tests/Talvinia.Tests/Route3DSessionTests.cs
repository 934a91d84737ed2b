/*
 * Drives the continuous pipe routing controller, its event handler, the custom elbow session and
 * both commands against a small in-memory document holding one 10 ft pipe. Tests start from Model,
 * begin routing at the pipe's end at x = 10, then check the pipes, fittings, connections and frame
 * left behind. ContinuousRoutingController.Instance is shared, so every test that begins a session
 * also ends it, by Stop, a Stop request or Validate after deleting the pipe. The last test can
 * then expect no frame.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Talvinia.Tools.Route3D.Commands;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Infrastructure;
using Xunit;

namespace Talvinia.Tests;

// The routing controller is one instance for the whole add-in, so its tests run in this one class.
public class Route3DSessionTests {
    /// <summary>
    /// Converts millimetres to feet, the model's length unit: 1 ft is 304.8 mm.
    /// </summary>
    private const double Mm = 1 / 304.8;

    /// <summary>A 10 ft pipe along X on a level, in a document whose active view is a plain view.</summary>
    private static (UIApplication App, Document Doc, Pipe Pipe) Model() {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        doc.ActiveView = doc.AddElement(new View());
        // The pipe runs from the origin to (10, 0, 0); its connector 1 is the end at x = 10, which
        // is where routing continues.
        var pipe = Pipe.Create(doc, new ElementId(7), new ElementId(8), level.Id, XYZ.Zero, new XYZ(10, 0, 0));
        return (new UIApplication(doc), doc, pipe);
    }

    private static Connector End(MEPCurve curve, int index) => curve.ConnectorManager.Lookup(index)!;
    private static Line LineOf(Element e) => (Line)((LocationCurve)e.Location!).Curve;
    private static Pipe[] Pipes(Document doc) => doc.Elements.OfType<Pipe>().ToArray();
    private static int Fittings(Document doc) => doc.Elements.OfType<FamilyInstance>().Count();

    /// <summary>
    /// The length is in mm and the bend in degrees; the remaining three arguments are fixed at 0,
    /// false and 0.
    /// </summary>
    private static RouteRequest Route(RoutingDirection direction, double length = 1000, double bend = 90) =>
        new(direction, length, bend, 0, false, 0);

    private static ContinuousRoutingController Start(UIApplication app, Pipe pipe) {
        var controller = ContinuousRoutingController.Instance;
        controller.Begin(app.ActiveUIDocument!.Document, app.ActiveUIDocument.ActiveView!.Id, pipe, End(pipe, 1));
        return controller;
    }

    [Fact]
    public void ForwardLeftAndUndoContinueThePipeFromItsOpenEnd() {
        var (app, doc, pipe) = Model();
        var controller = Start(app, pipe);

        // Forward places 1000 mm straight on from x = 10 and connects it to the starting end.
        controller.Execute(app, Route(RoutingDirection.Forward));
        var forward = Pipes(doc).Last();
        Assert.True(LineOf(forward).GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 0, 0)));
        Assert.True(LineOf(forward).GetEndPoint(1).IsAlmostEqualTo(new XYZ(10 + 1000 * Mm, 0, 0)));
        Assert.True(End(pipe, 1).IsConnectedTo(End(forward, 0)));
        // The frame is kept so the test can later check that undo restores this very instance.
        var frame = controller.Frame!;
        var forwardLine = LineOf(forward);

        // Turning left needs one elbow; the new pipe runs along the old −Right and becomes the new
        // forward.
        controller.Execute(app, Route(RoutingDirection.Left, 500));
        var left = Pipes(doc).Last();
        Assert.Equal(1, Fittings(doc));
        Assert.True(LineOf(left).Direction.IsAlmostEqualTo(-frame.Right));
        Assert.Equal(500 * Mm, LineOf(left).Length, 9);
        Assert.True(controller.Frame!.Forward.IsAlmostEqualTo(-frame.Right));

        // Undo removes the left pipe and its elbow, leaves the forward pipe's line object
        // untouched and frees its end.
        controller.Execute(app, Route(RoutingDirection.Undo));
        Assert.Same(frame, controller.Frame);
        Assert.Equal(new[] { pipe.Id, forward.Id }, Pipes(doc).Select(p => p.Id));
        Assert.Equal(0, Fittings(doc));
        Assert.Same(forwardLine, LineOf(forward));
        Assert.False(End(forward, 1).IsConnected);
        // Stopping clears the shared session for the following tests.
        controller.Stop("test");
    }

    [Fact]
    public void PickedLengthsLiveEditsAndValidationFollowTheModel() {
        var (app, doc, pipe) = Model();
        var controller = Start(app, pipe);
        var points = app.ActiveUIDocument!.Selection.QueuedPoints;

        // A picked point sets the length by its distance along the direction; a cancelled pick or a
        // point behind the end places nothing.
        points.Enqueue(new XYZ(14, 3, 0));
        // From (10, 0, 0) along X, (14, 3, 0) is 4 ft ahead; the 3 ft sideways offset is ignored.
        controller.Execute(app, Route(RoutingDirection.Forward) with { PickLength = true });
        Assert.Equal(4, LineOf(Pipes(doc).Last()).Length, 9);
        // No point is queued, so the pick is cancelled and nothing is placed, with no exception.
        controller.Execute(app, Route(RoutingDirection.Forward) with { PickLength = true });
        points.Enqueue(new XYZ(13, 0, 0));
        // Going up from (14, 0, 0), the point (13, 0, 0) has no height, so the request throws and
        // the count stays at two pipes.
        Assert.Throws<InvalidOperationException>(() => controller.Execute(app, Route(RoutingDirection.Up) with { PickLength = true }));
        Assert.Equal(2, Pipes(doc).Length);
        // Past an elbow the pipe still ends at the picked point.
        points.Enqueue(new XYZ(14, 0, 2));
        controller.Execute(app, Route(RoutingDirection.Up) with { PickLength = true });
        Assert.True(LineOf(Pipes(doc).Last()).GetEndPoint(1).IsAlmostEqualTo(new XYZ(14, 0, 2)));
        // Undo takes back the elbow and the up pipe, so the live edits below start from two pipes.
        controller.Execute(app, Route(RoutingDirection.Undo));

        // Live edits: the length moves the free end; a new bend rebuilds elbow and pipe.
        controller.Execute(app, Route(RoutingDirection.Up, 800));
        // AdjustGenerated reworks the last generated segment rather than adding one: the 800 mm
        // pipe becomes 300 mm.
        Assert.True(controller.AdjustGenerated(app, Route(RoutingDirection.Custom, 300)));
        Assert.Equal(300 * Mm, LineOf(Pipes(doc).Last()).Length, 9);
        // A 45° bend gives Z = sin 45° = √0.5; there are still three pipes and one elbow, so the
        // pair was replaced, not added to.
        Assert.True(controller.AdjustGenerated(app, Route(RoutingDirection.Custom, 300, 45)));
        var bent = LineOf(Pipes(doc).Last()).Direction;
        Assert.Equal(Math.Sqrt(0.5), bent.Z, 9);
        Assert.Equal(3, Pipes(doc).Length);
        Assert.Equal(1, Fittings(doc));
        // An axial change alone turns the same elbow and pipe about the incoming axis (X), by the
        // wrapped delta (90 to 350 is -100°); they stay joined and the frame's right follows the pipe.
        var (last, elbow, cos80) = (Pipes(doc).Last(), doc.Elements.OfType<FamilyInstance>().Single(), Math.Cos(80 * Math.PI / 180));
        // Rotating −Y by −100° about X gives (cos 80°, sin 80°) in Y and Z, hence the second
        // expected direction.
        foreach (var (axial, direction) in new[] { (90.0, new XYZ(1, -1, 0)), (350.0, new XYZ(1, cos80, Math.Sqrt(1 - cos80 * cos80))) }) {
            Assert.True(controller.AdjustGenerated(app, Route(RoutingDirection.Custom, 300, 45) with { AxialRotation = axial }));
            Assert.Equal(new[] { last }, Pipes(doc).Skip(2));
            Assert.Same(elbow, doc.Elements.OfType<FamilyInstance>().Single());
            Assert.True(LineOf(last).Direction.IsAlmostEqualTo(direction.Normalize()));
            // Elbow connector 2 is the one joined to the generated pipe.
            var joint = elbow.MEPModel!.ConnectorManager!.Lookup(2)!;
            Assert.True(joint.IsConnectedTo(End(last, 0)) && joint.Origin.IsAlmostEqualTo(End(last, 0).Origin));
            Assert.True(controller.Frame!.Right.IsAlmostEqualTo(End(last, 1).CoordinateSystem.BasisX));
        }
        // A 120° bend is out of range, so the edit is refused.
        Assert.False(controller.AdjustGenerated(app, Route(RoutingDirection.Custom, 300, 120)));

        // Validation drops segments removed outside the session, then ends it when the pipe goes.
        var before = controller.Frame;
        using (var t = new Transaction(doc, "host undo")) {
            t.Start();
            doc.Delete(Pipes(doc).Last().Id);
            t.Commit();
        }
        // Validate notices the generated pipe is gone and replaces the frame.
        controller.Validate(app);
        Assert.NotSame(before, controller.Frame);
        Assert.Equal(2, Pipes(doc).Length);
        // With the starting pipe deleted, validation ends the session and clears the frame.
        doc.Delete(pipe.Id);
        controller.Validate(app);
        Assert.Null(controller.Frame);
    }

    [Fact]
    public void EventHandlerRefusesASecondRequestButLetsStopReplaceIt() {
        var (app, doc, pipe) = Model();
        var controller = Start(app, pipe);
        // The handler is initialised before any request and disposed in finally, even when an
        // assertion fails.
        controller.Events.Initialize();
        try {
            Assert.True(controller.Events.Request(Route(RoutingDirection.Forward)));
            // While the forward request is pending, a second request is refused, but Stop takes
            // its place.
            Assert.False(controller.Events.Request(Route(RoutingDirection.Left)));
            Assert.True(controller.Events.Request(Route(RoutingDirection.Stop)));
            // Idle runs only the pending Stop, so no forward pipe appears.
            app.Idle();
            Assert.Null(controller.Frame);
            Assert.Single(Pipes(doc));
        } finally {
            controller.Events.Dispose();
        }
    }

    [Fact]
    public void CustomElbowPreviewsCommitsAndRollsBack() {
        var (_, doc, pipe) = Model();
        var count = doc.Elements.Count();

        // Preview adds an elbow and a pipe at the open end; after Commit, disposing the session
        // keeps them.
        using (var session = new CustomElbowSession(doc, pipe, End(pipe, 1))) {
            Assert.True(session.Preview(new CustomElbowSettings(45, 0, 1000)).Success);
            Assert.IsType<FamilyInstance>(doc.GetElement(session.ElbowId));
            var line = LineOf(doc.GetElement(session.PipeId)!);
            Assert.Equal(1000 * Mm, line.Length, 9);
            // A 45° bend gives a direction with X = cos 45° = √0.5.
            Assert.Equal(Math.Sqrt(0.5), line.Direction.X, 9);
            session.Commit();
        }
        // Committing added exactly the elbow and the pipe.
        Assert.Equal(count + 2, doc.Elements.Count());

        var other = Pipe.Create(doc, new ElementId(7), new ElementId(8), pipe.LevelId, new XYZ(0, 5, 0), new XYZ(10, 5, 0));
        var otherLine = LineOf(other);
        count = doc.Elements.Count();
        using (var session = new CustomElbowSession(doc, other, End(other, 1))) {
            // This session allows 5° to 90°, so 95° is refused with a message, while route
            // requests accept 2° to 95°.
            var refused = session.Preview(new CustomElbowSettings(95, 0, 1000));
            Assert.False(refused.Success);
            Assert.Contains("5° to 90°", refused.Message);
            Assert.True(session.Preview(new CustomElbowSettings(30, 90, 600)).Success);
            // The refused preview added nothing; the accepted one adds two elements.
            Assert.Equal(count + 2, doc.Elements.Count());
        }
        // Disposing without Commit rolls back the element count, the pipe's line object and its
        // free end.
        Assert.Equal(count, doc.Elements.Count());
        Assert.Same(otherLine, LineOf(other));
        Assert.False(End(other, 1).IsConnected);
    }

    [Fact]
    public void CommandsRefuseWithoutAnOpenPipeEnd() {
        var (app, doc, pipe) = Model();
        // Pipes joined at both ends leave the middle pipe with no free connector.
        var before = Pipe.Create(doc, new ElementId(7), new ElementId(8), pipe.LevelId, new XYZ(-5, 0, 0), XYZ.Zero);
        var after = Pipe.Create(doc, new ElementId(7), new ElementId(8), pipe.LevelId, new XYZ(10, 0, 0), new XYZ(15, 0, 0));
        End(before, 1).ConnectTo(End(pipe, 0));
        End(pipe, 1).ConnectTo(End(after, 0));
        var count = doc.Elements.Count();

        foreach (IExternalCommand command in new IExternalCommand[] { new Continuous3DPipeCommand(), new CustomElbowCommand() }) {
            // The first run picks the middle pipe near x = 9 and fails for lack of an open end;
            // the second run has no queued pick and fails with "No pipe".
            app.ActiveUIDocument!.Selection.QueuedPicks.Enqueue(new Reference(pipe) { GlobalPoint = new XYZ(9, 0, 0) });
            var message = "";
            Assert.Equal(Result.Failed, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));
            Assert.Contains("no open end", message);
            message = "";
            Assert.Equal(Result.Failed, command.Execute(new ExternalCommandData(app), ref message, new ElementSet()));
            Assert.Contains("No pipe", message);
        }
        // Neither failure adds elements or starts a routing session.
        Assert.Equal(count, doc.Elements.Count());
        Assert.Null(ContinuousRoutingController.Instance.Frame);
    }
}
