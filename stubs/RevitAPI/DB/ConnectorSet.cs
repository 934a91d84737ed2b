// Stand-in for the host's API: a set of connectors.
namespace Autodesk.Revit.DB
{
    public partial class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        public ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
