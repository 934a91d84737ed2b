// Stand-in for the host's API: kinds of graphics styles.
namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType { Projection, Cut }
}
