// Stand-in for the host's API: the connectors of an MEP curve or fitting.
namespace Autodesk.Revit.DB
{
    public partial class ConnectorManager
    {
        private readonly List<Connector> _connectors;
        internal ConnectorManager(Element owner, IEnumerable<Connector> connectors) { Owner = owner; _connectors = connectors.ToList(); }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(_connectors);
        public Connector? Lookup(int id) => _connectors.FirstOrDefault(c => c.Id == id);

        /// <summary>Stand-in hook: a deleted owner lets go of its peers.</summary>
        internal void DisconnectAll()
        {
            foreach (var connector in _connectors)
                foreach (var peer in connector.AllRefs) connector.DisconnectFrom(peer);
        }
    }
}
