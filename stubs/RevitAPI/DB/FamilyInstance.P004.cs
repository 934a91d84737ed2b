// Stand-in for the host's API: a turned family instance carries its geometry (a fitting's
// connectors) with it through its placement; the turn is journalled so a rollback undoes it.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        /// <summary>Stand-in hook for RotateElement: composes the rotation onto the placement.</summary>
        internal void Turn(Transform rotation)
        {
            var old = Placement;
            Placement = rotation * old;
            Journal(() => Placement = old);
        }
    }
}
