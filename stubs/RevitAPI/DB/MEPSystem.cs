// Stand-in for the host's API: a piping or duct system; its type is the system type.
namespace Autodesk.Revit.DB
{
    /// <summary>A piping or duct system; its type is the system type.</summary>
    public partial class MEPSystem : Element { }
}
