// Stand-in for the host's API: geometry options (the stand-in has one level of detail).
namespace Autodesk.Revit.DB
{
    public partial class Options { }
}
