/*
 * Defines the input of a route computation, including obstacles and geometric limits, and its
 * result. Options left null or false keep their defaults, and the result lists points, the chosen
 * offset, the angle and obstacle indices.
 */
using System.Collections.Generic;

namespace Talvinia.AvoidMepClash.Core;

public sealed record RouteRequest(
    Vec3 Start, Vec3 End, Vec3 OffsetDirection,
    IReadOnlyList<Bounds3> Obstacles,
    double EnvelopeRadius, double Clearance, double AngleDegrees,
    double MinimumStraightLength,
    double? FixedOffsetDistance = null,
    bool IncludeNonIntersectingObstacles = false,
    double? EndLegMinimum = null,
    double? BendSetback = null);

public sealed record RoutePlan(
    IReadOnlyList<Vec3> Points, double OffsetDistance, double AngleDegrees,
    IReadOnlyList<int> ObstacleIndices);
