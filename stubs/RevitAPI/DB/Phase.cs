// Stand-in for the host's API: project phases; new model elements are created in the last one.
namespace Autodesk.Revit.DB
{
    public partial class Phase : Element { }
}
