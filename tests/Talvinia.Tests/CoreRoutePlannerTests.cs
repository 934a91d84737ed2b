/*
 * Checks the geometry-only route planner and the fitting allowance search, using plain vectors and
 * boxes with no document. Request builds every route from the origin to a given end around a
 * single box. Only the end, the offset direction, the fixed offset and the obstacle vary between
 * calls.
 */
using System;
using System.Linq;
using Talvinia.AvoidMepClash.Core;
using Xunit;

namespace Talvinia.Tests;

public class CoreRoutePlannerTests {
    /// <summary>
    /// A 10-unit cube centred at X = 50 on the X axis, so a run from the origin to X = 100 passes
    /// through it.
    /// </summary>
    private static readonly Bounds3 Box = new(new Vec3(45, -5, -5), new Vec3(55, 5, 5));

    /// <summary>
    /// The four numeric arguments are the same in every call; fixedOffset defaults to null.
    /// </summary>
    private static RouteRequest Request(Vec3 end, Vec3 offset, double? fixedOffset = null, Bounds3? obstacle = null) =>
        new(new Vec3(0, 0, 0), end, offset, new[] { obstacle ?? Box }, 1.0, 1.0, 45.0, 5.0, fixedOffset);

    [Fact]
    public void PlanLiftsTheRunOverABoxWithFiveClearSegments() {
        var plan = RoutePlanner.Plan(Request(new Vec3(100, 0, 0), new Vec3(0, 0, 1)));

        // Six points make five segments: a leg on the original line, a rise, the top, a drop and
        // the final leg.
        Assert.Equal(6, plan.Points.Count);
        // The segments must also clear a 2-unit margin around the box, so the top points sit above
        // 5 + 2 = 7.
        var padded = Box.Expanded(2.0);
        for (int i = 0; i < 5; i++)
            Assert.False(padded.IntersectsSegment(plan.Points[i], plan.Points[i + 1]), $"segment {i} hits the obstacle");
        foreach (var p in new[] { plan.Points[0], plan.Points[1], plan.Points[4], plan.Points[5] })
            Assert.True(p.Y == 0 && p.Z == 0, "end legs stay on the original line");
        Assert.True(plan.Points[2].Z > 7 && plan.Points[3].Z > 7);
        // The single obstacle has index 0.
        Assert.Equal(new[] { 0 }, plan.ObstacleIndices.ToArray());
    }

    [Fact]
    public void FindCompactAllowanceNarrowsToTheSmallestPassingValue() {
        int calls = 0;
        // The search covers 0..64 with a step of 1, and the predicate passes from 20.5 upward, so
        // the result must land within one unit above 20.5.
        double found = FittingAllowancePolicy.FindCompactAllowance(0, 64, 1, value => { calls++; return value >= 20.5; });

        Assert.InRange(found, 20.5, 21.5);
        // The call count pins the search to the fixed step count plus one more probe.
        Assert.Equal(1 + FittingAllowancePolicy.CompactSearchSteps, calls);
    }

    [Fact]
    public void PlanRefusesRoutesItCannotBuild() {
        // An end only 10 units from the start leaves too little length for the route.
        var tooShort = Assert.Throws<InvalidOperationException>(() => RoutePlanner.Plan(Request(new Vec3(10, 0, 0), new Vec3(0, 0, 1))));
        Assert.Contains("too short", tooShort.Message);

        // This box surrounds the origin, so the start point lies inside an obstacle.
        var endpointInside = Assert.Throws<InvalidOperationException>(() => RoutePlanner.Plan(
            Request(new Vec3(100, 0, 0), new Vec3(0, 0, 1), obstacle: new Bounds3(new Vec3(-5, -5, -5), new Vec3(5, 5, 5)))));
        Assert.Contains("endpoint is inside", endpointInside.Message);

        // An offset direction along X is parallel to the run, which throws ArgumentException
        // rather than InvalidOperationException.
        var parallel = Assert.Throws<ArgumentException>(() => RoutePlanner.Plan(Request(new Vec3(100, 0, 0), new Vec3(1, 0, 0))));
        Assert.Contains("parallel", parallel.Message);

        // A fixed offset of 3 is below the box's top at Z = 5, so the lifted run could not clear
        // it.
        var smallOffset = Assert.Throws<InvalidOperationException>(() => RoutePlanner.Plan(Request(new Vec3(100, 0, 0), new Vec3(0, 0, 1), fixedOffset: 3)));
        Assert.Contains("fixed offset is too small", smallOffset.Message);
    }
}
