// Stand-in for the host's API: a placed instance with its transform.
namespace Autodesk.Revit.DB
{
    public partial class Instance : Element
    {
        /// <summary>Stand-in helper: the instance's placement.</summary>
        public Transform Placement { get; set; } = Transform.Identity;
        public virtual Transform GetTotalTransform() => Placement;
    }
}
