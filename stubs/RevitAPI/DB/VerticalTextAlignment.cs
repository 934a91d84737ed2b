// Stand-in for the host's API: vertical alignment of text.
namespace Autodesk.Revit.DB
{
    public enum VerticalTextAlignment { Top, Middle, Bottom }
}
