// Stand-in for the host's API: connector kinds.
namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid, End, Curve, Physical, Reference }
}
