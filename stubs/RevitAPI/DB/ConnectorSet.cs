// Stand-in for the host's API: a set of connectors.
namespace Autodesk.Revit.DB
{
    public partial class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        public ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
