// Stand-in for the host's API: a view's screen directions in model space (a plan by default).
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
    }
}
