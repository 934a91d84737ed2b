// Stand-in for the host's API: datum planes (levels and grids are datums in the host).
namespace Autodesk.Revit.DB
{
    public partial class DatumPlane : Element { }
}
