// Stand-in for the host's API: a document's shared coordinates. A project location maps the
// internal coordinates to shared ones: turn by Angle about Z, then move to (EastWest,
// NorthSouth, Elevation).
namespace Autodesk.Revit.DB
{
    public partial class ProjectLocation : Element
    {
        private ProjectPosition _origin = new ProjectPosition(0, 0, 0, 0);

        internal XYZ ToShared(XYZ point)
        {
            double cos = Math.Cos(_origin.Angle), sin = Math.Sin(_origin.Angle);
            return new XYZ(point.X * cos - point.Y * sin + _origin.EastWest, point.X * sin + point.Y * cos + _origin.NorthSouth, point.Z + _origin.Elevation);
        }

        public ProjectPosition GetProjectPosition(XYZ point)
        {
            var shared = ToShared(point);
            return new ProjectPosition(shared.X, shared.Y, shared.Z, _origin.Angle);
        }

        /// <summary>Moves and turns the shared coordinates so that the point lands on the position.</summary>
        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            double cos = Math.Cos(position.Angle), sin = Math.Sin(position.Angle);
            var old = _origin;
            _origin = new ProjectPosition(
                position.EastWest - (point.X * cos - point.Y * sin),
                position.NorthSouth - (point.X * sin + point.Y * cos),
                position.Elevation - point.Z,
                position.Angle);
            Journal(() => _origin = old);
        }
    }
}
