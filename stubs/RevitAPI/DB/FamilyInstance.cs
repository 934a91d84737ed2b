// Stand-in for the host's API: family instances; a fitting carries an MEP model and lets go of its
// peers when deleted.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance : Instance
    {
        public MEPModel? MEPModel { get; internal set; }

        protected internal override void OnDeleted() => MEPModel?.ConnectorManager?.DisconnectAll();
    }
}
