// Stand-in for the host's API: 2D points (sheet coordinates).
namespace Autodesk.Revit.DB
{
    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }
}
