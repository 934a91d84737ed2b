// Stand-in for the host's API: rooms and spaces.
namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element { }
}
