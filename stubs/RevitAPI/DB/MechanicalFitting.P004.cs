// Stand-in for the host's API: the kind of part a fitting is (set when the fitting is made).
namespace Autodesk.Revit.DB
{
    public partial class MechanicalFitting
    {
        public PartType PartType { get; internal set; }
    }
}
