// Stand-in for the host's API: the host application's own services.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string VersionNumber { get; set; } = "2025";
    }

    public partial class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2025";
    }
}
