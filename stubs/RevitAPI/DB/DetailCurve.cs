// Stand-in for the host's API: a line drawn in one view, with a line style.
namespace Autodesk.Revit.DB
{
    public partial class DetailCurve : CurveElement
    {
        public GraphicsStyle? LineStyle { get; set; }
    }
}
