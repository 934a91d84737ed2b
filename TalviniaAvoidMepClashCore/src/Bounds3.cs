/*
 * Defines an axis-aligned box with finite minimum and maximum corners, a way to pad it on every
 * side, and a test for whether a segment crosses it. IntersectsSegment first pads and checks the
 * box through Expanded, then clips the segment against each axis slab in turn. All three Clip
 * calls narrow one shared parametric interval.
 */
using System;
using System.Collections.Generic;

namespace Talvinia.AvoidMepClash.Core;

public sealed record Bounds3(Vec3 Min, Vec3 Max) {
    /// <summary>
    /// A new eight-element array is built on each access. X varies fastest, then Y, then Z.
    /// </summary>
    public IReadOnlyList<Vec3> Corners => new[] {
        new Vec3(Min.X, Min.Y, Min.Z), new Vec3(Max.X, Min.Y, Min.Z),
        new Vec3(Min.X, Max.Y, Min.Z), new Vec3(Max.X, Max.Y, Min.Z),
        new Vec3(Min.X, Min.Y, Max.Z), new Vec3(Max.X, Min.Y, Max.Z),
        new Vec3(Min.X, Max.Y, Max.Z), new Vec3(Max.X, Max.Y, Max.Z)
    };

    public Bounds3 Expanded(double padding) {
        Validate();
        if (!NetFrameworkCompat.IsFinite(padding) || padding < 0)
            throw new ArgumentOutOfRangeException(nameof(padding), "Bounding-box padding must be finite and nonnegative.");
        var value = new Vec3(padding, padding, padding);
        var expanded = new Bounds3(Min - value, Max + value);
        // Checked again because a finite box plus finite padding can still overflow to infinity at
        // extreme magnitudes.
        expanded.Validate();
        return expanded;
    }

    /// <summary>Returns whether the padded box intersects the full segment using the Liang-Barsky parametric slab test.</summary>
    public bool IntersectsSegment(Vec3 start, Vec3 end, double padding = 0) {
        if (!start.IsFinite || !end.IsFinite) throw new ArgumentException("Segment endpoints must be finite.");
        var box = Expanded(padding);
        var delta = end - start;
        // Two finite endpoints far apart can still produce an infinite difference.
        if (!delta.IsFinite) throw new ArgumentException("Segment coordinates exceed the supported numeric range.");
        // Segment parameters run from 0 at start to 1 at end. Any axis that empties the interval
        // stops the chain through && short-circuiting.
        double enter = 0.0, leave = 1.0;
        return Clip(start.X, delta.X, box.Min.X, box.Max.X, ref enter, ref leave) &&
               Clip(start.Y, delta.Y, box.Min.Y, box.Max.Y, ref enter, ref leave) &&
               Clip(start.Z, delta.Z, box.Min.Z, box.Max.Z, ref enter, ref leave);
    }

    internal void Validate() {
        if (!Min.IsFinite || !Max.IsFinite) throw new ArgumentException("Obstacle bounds must contain finite coordinates.");
        if (Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z) throw new ArgumentException("Obstacle minimum bounds must not exceed maximum bounds.");
    }

    private static bool Clip(double origin, double delta, double minimum, double maximum, ref double entry, ref double exit) {
        // A segment parallel to this slab leaves the interval unchanged and passes only if it lies
        // within the slab.
        if (delta == 0) return origin >= minimum && origin <= maximum;
        double a = (minimum - origin) / delta, b = (maximum - origin) / delta;
        if (a > b) { var tmp = a; a = b; b = tmp; }
        // Example: origin 0, delta 10, slab [2, 4] gives a=0.2 and b=0.4, so the interval narrows
        // to [0.2, 0.4]. Touching the box counts as a hit because the test uses <=.
        entry = Math.Max(entry, a);
        exit = Math.Min(exit, b);
        return entry <= exit;
    }
}
