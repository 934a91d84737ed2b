// Stand-in for the host's API: model and detail lines.
namespace Autodesk.Revit.DB
{
    public partial class CurveElement : Element { }
}
