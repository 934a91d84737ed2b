// Stand-in for the host's API: connector cross-section shapes.
namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
}
