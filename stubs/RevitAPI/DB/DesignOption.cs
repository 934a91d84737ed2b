// Stand-in for the host's API: design options.
namespace Autodesk.Revit.DB
{
    public partial class DesignOption : Element { }
}
