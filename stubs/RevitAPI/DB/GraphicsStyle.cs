// Stand-in for the host's API: graphics styles of (sub)categories, e.g. line styles.
namespace Autodesk.Revit.DB
{
    public partial class GraphicsStyle : Element
    {
        public GraphicsStyleType GraphicsStyleType { get; set; }
        public Category? GraphicsStyleCategory { get; set; }
    }
}
