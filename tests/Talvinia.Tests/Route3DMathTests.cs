/*
 * Checks the compass and routing math without a model. Screen clicks become a bend angle and
 * bearing, and endpoint drags become clamped lengths. The frame helpers carry and roll the right
 * axis as forward changes. Route requests are resolved against a fixed X/Y/Z frame, along with
 * their range checks.
 */
using System;
using Autodesk.Revit.DB;
using Talvinia.Tools.Route3D.Core;
using Talvinia.Tools.Route3D.Graphics;
using Xunit;
using Vec3 = Talvinia.AvoidMepClash.Core.Vec3;

namespace Talvinia.Tests;

public class Route3DMathTests {
    // The compass seen along its normal: 50 px radius centred at (100, 100), up on screen is Up.
    private static CompassScreenPoint Front(CompassPoint p) => new(100 + 50 * p.Right, 100 - 50 * p.Up);

    /// <summary>
    /// Vectors match when their difference is shorter than 1e-9, and a failure prints both vectors;
    /// the XYZ overload below uses IsAlmostEqualTo with the same tolerance.
    /// </summary>
    private static void Near(Vec3 expected, Vec3 actual) =>
        Assert.True((expected - actual).Length < 1e-9, $"expected ({expected.X}, {expected.Y}, {expected.Z}), got ({actual.X}, {actual.Y}, {actual.Z})");

    private static void Near(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual, 1e-9), $"expected {expected}, got {actual}");

    [Fact]
    public void LinePickerTurnsAClickOnALineIntoItsBendAndBearing() {
        // The click is 50·√0.5 ≈ 35.4 px straight above the centre, so Front gives Up √0.5 and
        // Right 0; the picker reports this as a 45° bend on bearing 90.
        var pick = CompassLinePicker.Pick(new CompassScreenPoint(100, 100 - 50 * Math.Sqrt(0.5)), Front);

        Assert.NotNull(pick);
        Assert.Equal(45, pick!.Value.AngleDegrees, 6);
        Assert.Equal(90, pick.Value.BearingDegrees, 6);
        // (400, 400) lies far off the 50 px compass, so nothing is picked.
        Assert.Null(CompassLinePicker.Pick(new CompassScreenPoint(400, 400), Front));
        // The snapshot ignores clicks outside the view and on a marker.
        var snapshot = new CompassClickSnapshot(0, 0, 200, 200, Front, new[] { new CompassScreenPoint(150, 100) });
        Assert.NotNull(snapshot.Pick(new CompassScreenPoint(100, 100 - 50 * Math.Sqrt(0.5))));
        // (148, 101) is about 2.2 px from the marker at (150, 100), so the click is dropped.
        Assert.Null(snapshot.Pick(new CompassScreenPoint(148, 101)));
        // This is the height of the 45° click (100 − 35.4 ≈ 64.6), but x = 100 lies beyond a view
        // only 90 px wide.
        Assert.Null(new CompassClickSnapshot(0, 0, 90, 90, Front, Array.Empty<CompassScreenPoint>()).Pick(new CompassScreenPoint(100, 64.6)));
    }

    [Fact]
    public void EndpointDragClampsTheLengthToItsRange() {
        // The drag starts at the origin with 2 px per mm along screen X; the results below show
        // 100 mm as the current length and 1 to 150 mm as the range.
        var drag = new EndpointDragSnapshot(new CompassScreenPoint(0, 0), new CompassScreenPoint(2, 0), 100, 1, 150);

        // Only motion along the pixel axis counts: 20 px at 2 px per mm is 10 mm, so 100 + 10 =
        // 110, and the 5 px sideways drop out.
        Assert.Equal(110, drag.LengthAt(new CompassScreenPoint(20, 5), new CompassScreenPoint(0, 0)), 9);
        // +200 px is +100 mm, so 200 is clamped down to 150; the −400 px on the next line gives 0
        // mm and is clamped up to 1.
        Assert.Equal(150, drag.LengthAt(new CompassScreenPoint(200, 0), new CompassScreenPoint(0, 0)));
        Assert.Equal(1, drag.LengthAt(new CompassScreenPoint(-400, 0), new CompassScreenPoint(0, 0)));
        // (6, 6) lies about 8.5 px from the handle and hits; (7, 7) lies about 9.9 px away and
        // misses.
        Assert.True(drag.Contains(new CompassScreenPoint(6, 6)));
        Assert.False(drag.Contains(new CompassScreenPoint(7, 7)));
        // With a zero pixel axis the handle cannot be hit, and dragging leaves the length at 100.
        var still = drag with { PixelsPerMillimeter = new CompassScreenPoint(0, 0) };
        Assert.False(still.Contains(new CompassScreenPoint(0, 0)));
        Assert.Equal(100, still.LengthAt(new CompassScreenPoint(50, 0), new CompassScreenPoint(0, 0)));
    }

    [Fact]
    public void FrameMathTransportsAndRollsRightAcrossTheNewForward() {
        Vec3 x = new(1, 0, 0), y = new(0, 1, 0), z = new(0, 0, 1);

        // A bend towards right carries right back against the old forward; a bend towards up keeps it.
        Near(x * -1, CompassFrameMath.TransportRight(x, y, y));
        Near(y, CompassFrameMath.TransportRight(x, y, z));
        var oblique = new Vec3(1, 2, 3).Normalized();
        // For an oblique new forward, the carried right stays perpendicular to it.
        Assert.Equal(0, CompassFrameMath.TransportRight(x, y, oblique).Dot(oblique), 9);
        // Straight on or straight back, right is kept.
        Near(y, CompassFrameMath.TransportRight(x, y, x * -1));
        // Rolling right y by 90° turns it onto up z.
        Near(z, CompassFrameMath.RollRight(y, z, 90));
        // −370° wraps to −10°, so right tips 10° (π/18) away from up: (0, cos 10°, −sin 10°).
        Near(new Vec3(0, Math.Cos(Math.PI / 18), -Math.Sin(Math.PI / 18)), CompassFrameMath.RollRight(y, z, -370));
        Assert.Throws<ArgumentException>(() => CompassFrameMath.RollRight(y, z, double.NaN));
        // A 90° bend at bearing 90 from forward x turns fully onto up z.
        Near(z, CompassFrameMath.ElbowDirection(x, y, z, 90, 90, 0));
        // From 350° to 10° is +20° the short way round, not −340°; the reverse is −20°.
        Assert.Equal(20 * Math.PI / 180, CompassFrameMath.AxialDeltaRadians(350, 10), 9);
        Assert.Equal(-20 * Math.PI / 180, CompassFrameMath.AxialDeltaRadians(10, 350), 9);
    }

    [Fact]
    public void RouteRequestResolvesEachDirectionAgainstTheFrame() {
        var frame = new RoutingFrame(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        // Forward ignores the bend angle, so 200 is not refused.
        Near(XYZ.BasisX, new RouteRequest(RoutingDirection.Forward, BendAngle: 200).Resolve(frame));
        Near(XYZ.BasisY, new RouteRequest(RoutingDirection.Right).Resolve(frame));
        Near(-XYZ.BasisY, new RouteRequest(RoutingDirection.Left).Resolve(frame));
        Near(XYZ.BasisZ, new RouteRequest(RoutingDirection.Up).Resolve(frame));
        Near(-XYZ.BasisZ, new RouteRequest(RoutingDirection.Down).Resolve(frame));
        // A 30° bend at bearing 90 tips forward towards up: (cos 30°, 0, sin 30°) = (√0.75, 0,
        // 0.5).
        Near(new XYZ(Math.Sqrt(0.75), 0, 0.5), new RouteRequest(RoutingDirection.Custom, BendAngle: 30, Bearing: 90).Resolve(frame));
        // Axial rotation turns the bend further round the forward axis.
        Near(-XYZ.BasisZ, new RouteRequest(RoutingDirection.Up, AxialRotation: 180).Resolve(frame));
        // 1.9 and 95.1 fall just outside the allowed bend range, and NaN is refused with the same
        // message.
        foreach (var bend in new[] { 1.9, 95.1, double.NaN })
            Assert.Contains("between 2° and 95°", Assert.Throws<InvalidOperationException>(() =>
                new RouteRequest(RoutingDirection.Left, BendAngle: bend).Resolve(frame)).Message);
        // An axial rotation of 361° is refused.
        Assert.Throws<InvalidOperationException>(() => new RouteRequest(RoutingDirection.Up, AxialRotation: 361).Resolve(frame));
    }
}
