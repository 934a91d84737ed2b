// Stand-in for the host's API: the MEP model of a fitting.
namespace Autodesk.Revit.DB
{
    public partial class MechanicalFitting : MEPModel { }
}
