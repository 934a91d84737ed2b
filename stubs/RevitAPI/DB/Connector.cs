// Stand-in for the host's API: connectors of MEP curves and fittings. A connector's frame has
// its Z axis pointing out of its owner and its X axis along the owner's width; connecting and
// disconnecting are journalled, so a rolled-back transaction restores the connections.
namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid, End, Curve, Physical, Reference }

    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }

    public partial class Connector
    {
        private readonly Func<Transform> _frame;
        private readonly Func<ConnectorProfileType> _shape;
        private readonly List<Connector> _refs = new List<Connector>();

        internal Connector(Element owner, int id, ConnectorType type, Func<ConnectorProfileType> shape, Func<Transform> frame)
        {
            Owner = owner; Id = id; ConnectorType = type; _shape = shape; _frame = frame;
        }

        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; }
        public ConnectorProfileType Shape => _shape();
        public Transform CoordinateSystem => _frame();
        public XYZ Origin => CoordinateSystem.Origin;
        public ConnectorSet AllRefs => new ConnectorSet(_refs);
        public bool IsConnected => _refs.Count > 0;
        public bool IsConnectedTo(Connector other) => _refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (IsConnectedTo(other)) return;
            _refs.Add(other);
            other._refs.Add(this);
            Owner.Journal(() => { _refs.Remove(other); other._refs.Remove(this); });
        }

        public void DisconnectFrom(Connector other)
        {
            if (!IsConnectedTo(other)) return;
            _refs.Remove(other);
            other._refs.Remove(this);
            Owner.Journal(() => { _refs.Add(other); other._refs.Add(this); });
        }
    }

    public partial class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        public ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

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

    /// <summary>The MEP side of a family instance (a fitting's connectors).</summary>
    public abstract partial class MEPModel
    {
        public ConnectorManager? ConnectorManager { get; internal set; }
    }

    public partial class MechanicalFitting : MEPModel { }
}
