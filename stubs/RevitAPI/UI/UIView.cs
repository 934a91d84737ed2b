// Stand-in for the host's API: open view windows of a document. Nothing is shown; the window
// rectangle and zoom corners are what the example or a test sets.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIView
    {
        public UIView(View view) { ViewId = view.Id; }
        public ElementId ViewId { get; }
        /// <summary>Stand-in helper: the view window's screen rectangle.</summary>
        public Rectangle WindowRectangle { get; set; } = new Rectangle(0, 0, 800, 600);
        /// <summary>Stand-in helper: the model corners the window shows (lower left, upper right).</summary>
        public IList<XYZ> ZoomCorners { get; set; } = new List<XYZ> { new XYZ(-10, -7.5, 0), new XYZ(10, 7.5, 0) };
        public Rectangle GetWindowRectangle() => WindowRectangle;
        public IList<XYZ> GetZoomCorners() => ZoomCorners.ToList();
    }
}
