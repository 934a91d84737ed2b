// Stand-in for the host's API: placed instances. A family instance may carry an MEP model (a
// fitting's connectors); a deleted fitting lets go of its peers.
namespace Autodesk.Revit.DB
{
    public partial class Instance : Element
    {
        /// <summary>Stand-in helper: the instance's placement.</summary>
        public Transform Placement { get; set; } = Transform.Identity;
        public Transform GetTransform() => Placement;
        public virtual Transform GetTotalTransform() => Placement;
    }

    public partial class FamilyInstance : Instance
    {
        public MEPModel? MEPModel { get; internal set; }

        protected internal override void OnDeleted() => MEPModel?.ConnectorManager?.DisconnectAll();
    }
}
