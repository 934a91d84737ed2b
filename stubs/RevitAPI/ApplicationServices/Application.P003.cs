// Stand-in for the host's API: the application's creation API.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private Autodesk.Revit.Creation.Application? _create;
        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();
    }
}
