// Stand-in for the host's API: groups of element types that have a document default.
namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { ViewportType }
}
