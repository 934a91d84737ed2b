// Stand-in for the host's API: 2D boxes (sheet coordinates).
namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }
}
