// Stand-in for the host's API: the MEP side of a family instance (a fitting's connectors).
namespace Autodesk.Revit.DB
{
    /// <summary>The MEP side of a family instance (a fitting's connectors).</summary>
    public abstract partial class MEPModel
    {
        public ConnectorManager? ConnectorManager { get; internal set; }
    }
}
