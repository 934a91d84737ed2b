// Stand-in for the host's API: the kind of part a fitting is.
namespace Autodesk.Revit.DB
{
    public enum PartType { Undefined, Normal, Elbow, Tee, Cross, Transition, Union, Cap }

    public partial class MechanicalFitting
    {
        public PartType PartType { get; internal set; }
    }
}
