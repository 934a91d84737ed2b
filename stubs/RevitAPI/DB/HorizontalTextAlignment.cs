// Stand-in for the host's API: horizontal alignment of text.
namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }
}
