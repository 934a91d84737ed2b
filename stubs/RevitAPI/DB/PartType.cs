// Stand-in for the host's API: kinds of fitting parts.
namespace Autodesk.Revit.DB
{
    public enum PartType { Undefined, Normal, Elbow, Tee, Cross, Transition, Union, Cap }
}
