// Stand-in for the host's API: phase filters.
namespace Autodesk.Revit.DB
{
    public partial class PhaseFilter : Element { }
}
