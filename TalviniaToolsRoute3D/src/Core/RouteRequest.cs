/*
 * Turns a routing request into a direction vector in a given routing frame. Forward returns the
 * frame's forward axis as it is. Every other direction checks its angles, chooses a bearing, and
 * passes the frame axes together with the bend angle, the bearing and the axial rotation to
 * CompassFrameMath.ElbowDirection. Length and PickLength are not read here.
 */
using Autodesk.Revit.DB;

namespace Talvinia.Tools.Route3D.Core;

internal sealed record RouteRequest(
    RoutingDirection Direction,
    double Length = 1000,
    double BendAngle = 90,
    double Bearing = 0,
    bool PickLength = true,
    double AxialRotation = 0)
{
    public XYZ Resolve(RoutingFrame frame)
    {
        // Forward returns before any validation, so its angle values are never checked.
        if (Direction == RoutingDirection.Forward) return frame.Forward;
        if (!NetMath.IsFinite(BendAngle) || BendAngle < 2 || BendAngle > 95)
            throw new InvalidOperationException(
                "Enter an elbow angle between 2° and 95°. The pipe type must support that angle.");
        if (!NetMath.IsFinite(Bearing))
            throw new InvalidOperationException("Enter a valid direction angle.");
        if (!NetMath.IsFinite(AxialRotation) || AxialRotation < 0 || AxialRotation > 360)
            throw new InvalidOperationException(
                "Elbow axial rotation must be between 0° and 360°.");
        // The four named directions override Bearing with fixed values, Left 180 and Up 90 for
        // example. Only other directions, such as Custom, use the Bearing field.
        var bearing = Direction switch
        {
            RoutingDirection.Left => 180d,
            RoutingDirection.Right => 0d,
            RoutingDirection.Up => 90d,
            RoutingDirection.Down => 270d,
            _ => Bearing
        };
        var direction = CompassFrameMath.ElbowDirection(
            new Vector3D(frame.Forward.X, frame.Forward.Y, frame.Forward.Z),
            new Vector3D(frame.Right.X, frame.Right.Y, frame.Right.Z),
            new Vector3D(frame.Up.X, frame.Up.Y, frame.Up.Z),
            BendAngle, bearing, AxialRotation);
        return new XYZ(direction.X, direction.Y, direction.Z);
    }
}
