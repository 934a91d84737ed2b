/*
 * Plans a bypass for a straight run that clashes with box obstacles by offsetting a middle section
 * sideways, ramping out and back at a chosen bend angle, and returns six route vertices. Plan
 * first checks the request through ValidateRequest. It then pads each obstacle and measures the
 * padded clashing boxes on two axes, one along the run and one toward the offset. From those
 * extents it sizes the offset, the ramps and the end legs. It rechecks each resulting segment for
 * length and for contact with every padded obstacle. Any failure throws an exception with a
 * user-facing message instead of returning a partial plan.
 */
using System.Linq;
using System.Collections.Generic;

namespace Talvinia.AvoidMepClash.Core
{
    public static class RoutePlanner
    {
        /// <summary>
        /// The result holds the vertices, the chosen offset distance, the angle and the indices of
        /// the clashing obstacles. Distances along the run are measured from Start, and distances
        /// across it are measured along the perpendicular offset axis.
        /// </summary>
        public static RoutePlan Plan(RouteRequest request)
        {
            if (request == null) throw new System.ArgumentNullException("request");
            ValidateRequest(request);
            Vec3 runDelta = request.End - request.Start;
            double runLength = runDelta.Length;
            // If an optional length is absent, MinimumStraightLength is used in its place.
            double endLegMinimum = request.EndLegMinimum ?? request.MinimumStraightLength;
            double bendSetback = request.BendSetback ?? request.MinimumStraightLength;
            // The run must fit one minimum straight plus two end legs. For example, with a minimum
            // of 1 and no end-leg override, the run must be longer than 3.
            if (!runDelta.IsFinite || !NetFrameworkCompat.IsFinite(runLength) || runLength <= request.MinimumStraightLength + 2.0 * endLegMinimum)
                throw new System.InvalidOperationException("The straight run is too short for a bypass and two end legs. Select a longer run or reduce the minimum straight length.");
            Vec3 alongUnit = runDelta / runLength;
            Vec3 requestedOffset = request.OffsetDirection.Normalized();
            // Subtracts the along-run part of the requested direction so the offset is exactly
            // perpendicular. A direction parallel to the run leaves only rounding noise, which the
            // next check rejects.
            Vec3 perpendicularOffset = requestedOffset - alongUnit * requestedOffset.Dot(alongUnit);
            if (perpendicularOffset.Length <= 1e-10)
                throw new System.ArgumentException("The offset direction must not be parallel to the selected run.", "request");
            perpendicularOffset = perpendicularOffset.Normalized();
            double padding = request.EnvelopeRadius + request.Clearance;
            // Each box grows by the run envelope radius plus clearance, so later tests can treat
            // the run as a line.
            Bounds3[] expanded = request.Obstacles.Select(obstacle => obstacle.Expanded(padding)).ToArray();
            // Only padded boxes touched by the original segment count as clashes, unless the
            // request asks for every obstacle to be included.
            int[] affected = Enumerable.Range(0, expanded.Length)
                .Where(index => request.IncludeNonIntersectingObstacles || expanded[index].IntersectsSegment(request.Start, request.End, 0.0))
                .ToArray();
            if (affected.Length == 0) throw new System.InvalidOperationException("No clash was found within the requested clearance of the selected straight run.");
            double minAlong = double.PositiveInfinity;
            double maxAlong = double.NegativeInfinity;
            double maxPerpendicular = double.NegativeInfinity;
            foreach (int affectedIndex in affected)
            {
                Bounds3 obstacle = expanded[affectedIndex];
                // A zero-length segment works as a point test, so this rejects runs that start or
                // end inside a padded box.
                if (obstacle.IntersectsSegment(request.Start, request.Start, 0.0) || obstacle.IntersectsSegment(request.End, request.End, 0.0))
                    throw new System.InvalidOperationException("A run endpoint is inside the required obstacle clearance. Select a longer straight run with clear endpoints.");
                // Corners are projected onto the along and perpendicular axes. maxPerpendicular is
                // signed, so a box lying wholly on the opposite side gives a negative value.
                foreach (Vec3 corner in obstacle.Corners)
                {
                    Vec3 relative = corner - request.Start;
                    double along = relative.Dot(alongUnit);
                    double perpendicular = relative.Dot(perpendicularOffset);
                    if (!NetFrameworkCompat.IsFinite(along) || !NetFrameworkCompat.IsFinite(perpendicular))
                        throw new System.ArgumentException("Obstacle coordinates exceed the supported numeric range.", "request");
                    minAlong = System.Math.Min(minAlong, along);
                    maxAlong = System.Math.Max(maxAlong, along);
                    maxPerpendicular = System.Math.Max(maxPerpendicular, perpendicular);
                }
            }
            double angle = request.AngleDegrees * System.Math.PI / 180.0;
            // The tolerance is at least 1e-6 and grows with the run, for example 1e-5 for a run of
            // length 10000.
            double tolerance = System.Math.Max(1e-6, runLength * 1e-9);
            // The automatic offset clears the farthest corner by the tolerance and is at least
            // minimum times sin(angle), which keeps each ramp, offset divided by sin(angle), no
            // shorter than the minimum. For example, at 30 degrees with a minimum of 2, the offset
            // is at least 1.
            double offsetDistance = request.FixedOffsetDistance ?? System.Math.Max(maxPerpendicular + tolerance, request.MinimumStraightLength * System.Math.Sin(angle));
            if (request.FixedOffsetDistance.HasValue)
            {
                if (offsetDistance <= maxPerpendicular) throw new System.InvalidOperationException("The fixed offset is too small to clear the selected obstacles. Increase the offset or choose another direction.");
                if (offsetDistance / System.Math.Sin(angle) < request.MinimumStraightLength)
                    throw new System.InvalidOperationException("The fixed offset produces a ramp shorter than the minimum straight length. Increase the offset or reduce the minimum straight length.");
            }
            // This is the along-run length covered by one ramp. At 45 degrees with an offset of 2,
            // it is 2. A 90 degree bend is set to zero exactly, because tan of pi/2 in doubles is
            // huge but finite.
            double bendRun = request.AngleDegrees == 90.0 ? 0.0 : offsetDistance / System.Math.Tan(angle);
            // When an explicit setback is given, one extra tolerance is added on each side.
            double chordSetback = request.BendSetback.HasValue ? tolerance : 0.0;
            // These are the along-run positions where the offset section begins and ends. It is
            // bounded by the obstacle extents plus the setback.
            double disturbanceStart = minAlong - bendSetback - chordSetback;
            double disturbanceEnd = maxAlong + bendSetback + chordSetback;
            // If the offset section is shorter than the minimum, the shortfall has to be found by
            // moving its ends outward.
            double lengthDeficit = System.Math.Max(0.0, request.MinimumStraightLength - (disturbanceEnd - disturbanceStart));
            if (lengthDeficit > 0.0)
            {
                // Room on each side is whatever remains after keeping one ramp and one end leg.
                double availableUpstream = System.Math.Max(0.0, disturbanceStart - bendRun - endLegMinimum);
                double availableDownstream = System.Math.Max(0.0, runLength - endLegMinimum - disturbanceEnd - bendRun);
                if (lengthDeficit > availableUpstream + availableDownstream)
                    throw new System.InvalidOperationException("There is not enough straight length for the selected angle, clearance, and fitting allowance. Select a longer run, use a steeper angle, or choose another direction.");
                // The shortfall is split evenly first, then moved to the side with space. For
                // example, with a deficit of 4, upstream room of 10 and downstream room of 1, the
                // shifts are 2 and 1, and the leftover 1 returns upstream, giving 3 and 1.
                double upstreamShift = System.Math.Min(lengthDeficit / 2.0, availableUpstream);
                double downstreamShift = System.Math.Min(lengthDeficit - upstreamShift, availableDownstream);
                double remaining = lengthDeficit - upstreamShift - downstreamShift;
                upstreamShift += System.Math.Min(remaining, availableUpstream - upstreamShift);
                disturbanceStart -= upstreamShift;
                disturbanceEnd += downstreamShift;
            }
            double upstreamTangent = disturbanceStart - bendRun;
            double downstreamTangent = disturbanceEnd + bendRun;
            // A small slack of a thousandth of the tolerance lets legs that exactly meet the
            // minimum pass despite rounding.
            if (!NetFrameworkCompat.IsFinite(offsetDistance) || !NetFrameworkCompat.IsFinite(bendRun) || upstreamTangent + tolerance * 0.001 < endLegMinimum || runLength - downstreamTangent + tolerance * 0.001 < endLegMinimum)
                throw new System.InvalidOperationException("There is not enough straight length for the selected angle, clearance, and fitting allowance. Select a longer run, use a steeper angle, or choose another direction.");
            // The vertices are Start, the upstream bend, the top of the first ramp, the end of the
            // offset section, the downstream bend and End, which gives five segments.
            Vec3[] vertices = new Vec3[]
            {
                request.Start,
                request.Start + alongUnit * upstreamTangent,
                request.Start + alongUnit * disturbanceStart + perpendicularOffset * offsetDistance,
                request.Start + alongUnit * disturbanceEnd + perpendicularOffset * offsetDistance,
                request.Start + alongUnit * downstreamTangent,
                request.End
            };
            for (int vertexIndex = 0; vertexIndex < vertices.Length - 1; vertexIndex++)
            {
                if (!vertices[vertexIndex].IsFinite || !vertices[vertexIndex + 1].IsFinite)
                    throw new System.InvalidOperationException("The route could not be represented with finite coordinates.");
                double length = (vertices[vertexIndex + 1] - vertices[vertexIndex]).Length;
                // Segments 0 and 4 are the end legs and use the end-leg minimum. The two ramps and
                // the offset section use MinimumStraightLength.
                double required = vertexIndex == 0 || vertexIndex == 4 ? endLegMinimum : request.MinimumStraightLength;
                if (!NetFrameworkCompat.IsFinite(length) || length + tolerance * 0.001 < required)
                    throw new System.InvalidOperationException("The resulting route contains a segment shorter than the minimum straight length.");
                // Every padded obstacle is tested here, not only the clashing ones, so the bypass
                // cannot run into a box that was clear of the original run. The message numbers
                // obstacles from 1.
                for (int obstacleIndex = 0; obstacleIndex < expanded.Length; obstacleIndex++)
                    if (expanded[obstacleIndex].IntersectsSegment(vertices[vertexIndex], vertices[vertexIndex + 1], 0.0))
                        throw new System.InvalidOperationException(string.Format("The proposed bypass would hit obstacle {0}. Choose another offset direction or include more straight length.", obstacleIndex + 1));
            }

            // The vertex and index arrays are returned wrapped as read-only views.
            return new RoutePlan(System.Array.AsReadOnly(vertices), offsetDistance, request.AngleDegrees, System.Array.AsReadOnly(affected));
        }

        /// <summary>
        /// Throws ArgumentException on the first invalid field, before Plan does any geometry.
        /// </summary>
        private static void ValidateRequest(RouteRequest request)
        {
            if (!request.Start.IsFinite || !request.End.IsFinite || !request.OffsetDirection.IsFinite)
                throw new System.ArgumentException("Run endpoints and offset direction must contain finite coordinates.", "request");
            // A zero direction cannot be normalized, so it is rejected here.
            if (request.OffsetDirection.Length == 0.0) throw new System.ArgumentException("The offset direction must be nonzero.", "request");
            if (request.Obstacles == null) throw new System.ArgumentException("An obstacle collection is required.", "request");
            foreach (Bounds3 obstacle in request.Obstacles)
            {
                if (obstacle == null) throw new System.ArgumentException("The obstacle collection must not contain null entries.", "request");
                // Each obstacle applies its own Validate, after null entries have been rejected.
                obstacle.Validate();
            }
            if (!NetFrameworkCompat.IsFinite(request.EnvelopeRadius) || request.EnvelopeRadius < 0.0)
                throw new System.ArgumentException("The run envelope radius must be finite and nonnegative.", "request");
            // The sum is checked too, because two finite values can overflow to infinity when
            // added.
            if (!NetFrameworkCompat.IsFinite(request.Clearance) || request.Clearance < 0.0 || !NetFrameworkCompat.IsFinite(request.EnvelopeRadius + request.Clearance))
                throw new System.ArgumentException("Clearance must be finite and nonnegative and must produce finite padding.", "request");
            // Both limits are inclusive. At 90 degrees the ramps are perpendicular to the run.
            if (!NetFrameworkCompat.IsFinite(request.AngleDegrees) || request.AngleDegrees < 1.0 || request.AngleDegrees > 90.0)
                throw new System.ArgumentException("The bend angle must be between 1 and 90 degrees.", "request");
            if (!NetFrameworkCompat.IsFinite(request.MinimumStraightLength) || request.MinimumStraightLength <= 0.0)
                throw new System.ArgumentException("The minimum straight length must be finite and greater than zero.", "request");
            if (request.FixedOffsetDistance.HasValue) { double offset = request.FixedOffsetDistance.Value; if (!NetFrameworkCompat.IsFinite(offset) || offset <= 0.0) throw new System.ArgumentException("A fixed offset must be finite and greater than zero.", "request"); }
            if (request.EndLegMinimum.HasValue) { double endLegMinimum = request.EndLegMinimum.Value; if (!NetFrameworkCompat.IsFinite(endLegMinimum) || endLegMinimum <= 0.0) throw new System.ArgumentException("End leg minimum must be finite and greater than zero.", "request"); }
            // Unlike the other lengths, a setback of zero is allowed.
            if (request.BendSetback.HasValue) { double bendSetback = request.BendSetback.Value; if (!NetFrameworkCompat.IsFinite(bendSetback) || bendSetback < 0.0) throw new System.ArgumentException("Bend setback must be finite and nonnegative.", "request"); }
        }
    }
}
