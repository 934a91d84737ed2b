// Stand-in for the host's API: connectors of MEP curves and fittings. A connector's frame has
// its Z axis pointing out of its owner and its X axis along the owner's width; connecting and
// disconnecting are journalled, so a rolled-back transaction restores the connections.
namespace Autodesk.Revit.DB
{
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
}
