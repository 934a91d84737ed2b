// Stand-in for the host's API: parameter bindings.
namespace Autodesk.Revit.DB
{
    public abstract partial class Binding { }
}
