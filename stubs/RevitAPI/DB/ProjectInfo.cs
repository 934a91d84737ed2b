// Stand-in for the host's API: the project information element.
namespace Autodesk.Revit.DB
{
    public partial class ProjectInfo : Element { }
}
