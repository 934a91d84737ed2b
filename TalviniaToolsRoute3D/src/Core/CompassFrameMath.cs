namespace Talvinia.Tools.Route3D.Core;

/// <summary>
/// Pure vector math used by the elbow compass.
/// </summary>
internal static class CompassFrameMath
{
    /// <summary>
    /// Returns the signed wrapped angle (not an accumulated absolute turn):
    /// pulling the wheel back by 10 degrees always emits a 10 degree reverse
    /// delta, even after many preceding forward turns.
    /// </summary>
    public static double AxialDeltaRadians(double previousDegrees, double currentDegrees) =>
        Math.IEEERemainder(currentDegrees - previousDegrees, 360.0) * Math.PI / 180.0;

    public static Vector3D ElbowDirection(
        Vector3D forward,
        Vector3D right,
        Vector3D up,
        double bendDegrees,
        double bearingDegrees,
        double axialDegrees)
    {
        double bend = bendDegrees * Math.PI / 180.0;
        // Only the axial term is reduced modulo 360 before the bearing is added; the sum itself is
        // not wrapped, which is harmless because only its sine and cosine are used.
        double tiltAroundForward = (bearingDegrees + axialDegrees % 360.0) * Math.PI / 180.0;
        Vector3D sideComponent = right * Math.Cos(tiltAroundForward) + up * Math.Sin(tiltAroundForward);
        // A bend of 0 returns forward regardless of heading or twist; a bend of 90 lies entirely
        // in the right/up plane, e.g. bearing 90 with no twist gives up.
        return (forward * Math.Cos(bend) + sideComponent * Math.Sin(bend)).Normalized();
    }

    /// <summary>
    /// Parallel-transports a local axial reference without losing its sign or
    /// jumping at straight segments. The result remains a member of the plane
    /// orthogonal to the current direction.
    /// </summary>
    public static Vector3D TransportRight(
        Vector3D oldForward,
        Vector3D oldRight,
        Vector3D newForward)
    {
        Vector3D a = oldForward.Normalized();
        Vector3D b = newForward.Normalized();
        Vector3D right = PerpendicularUnit(oldRight, a);

        // Parallel transport (Rodrigues). When the directions are (anti)parallel
        // the reference is kept as it is.
        Vector3D axisCross = a.Cross(b);
        double sine = axisCross.Length;
        double cosine = Math.Clamp(a.Dot(b), -1.0, 1.0);
        Vector3D transported;
        // Near 0 or 180 degrees the cross product has no usable axis, so the reference is kept and
        // only re-projected onto the new plane below.
        if (sine <= 1e-12)
        {
            transported = right;
        }
        else
        {
            // Dividing by the sine turns the cross product into a unit rotation axis, as the
            // Rodrigues formula requires.
            Vector3D axis = axisCross / sine;
            transported = right * cosine
                + axis.Cross(right) * sine
                + axis * (axis.Dot(right) * (1.0 - cosine));
        }
        // Re-projecting removes drift from the rotation and, in the antiparallel case, any
        // component along the new forward.
        return PerpendicularUnit(transported, b);
    }

    /// <summary>
    /// Rotates the transported right reference around the (already perpendicular)
    /// forward axis.
    /// </summary>
    public static Vector3D RollRight(Vector3D right, Vector3D up, double angleDegrees)
    {
        if (!NetMath.IsFinite(angleDegrees))
            throw new ArgumentException("The axial angle must be finite.", nameof(angleDegrees));

        Vector3D r = right.Normalized();
        Vector3D u = PerpendicularUnit(up, r);
        // The C# remainder keeps the sign, so -370 reduces to -10 and rolls the other way.
        double reduced = angleDegrees % 360.0;
        if (reduced == 0.0) return r;
        double radians = reduced * Math.PI / 180.0;
        return (r * Math.Cos(radians) + u * Math.Sin(radians)).Normalized();
    }

    private static Vector3D PerpendicularUnit(Vector3D value, Vector3D unitNormal)
    {
        Vector3D candidate = value.Normalized();
        // Subtracting the component along the normal leaves a unit vector in the normal's
        // perpendicular plane; a value parallel to the normal leaves nothing to normalize.
        return (candidate - unitNormal * candidate.Dot(unitNormal)).Normalized();
    }
}
