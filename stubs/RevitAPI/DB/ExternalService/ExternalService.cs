// Stand-in for the host's API: the external service registry. Servers are registered and made
// active by id; the host would then call the active ones (the stand-in only keeps them).
namespace Autodesk.Revit.DB.ExternalService
{
    public partial class ExternalServiceId : IEquatable<ExternalServiceId>
    {
        public ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(ExternalServiceId? other) => other is not null && other.Guid == Guid;
        public override bool Equals(object? obj) => obj is ExternalServiceId other && Equals(other);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public static partial class ExternalServices
    {
        public static partial class BuiltInExternalServices
        {
            public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("8a0d1d16-7a1e-4c3b-9d5a-0d3f7e2b6c11"));
            public static ExternalServiceId TemporaryGraphicsHandlerService { get; } = new ExternalServiceId(new Guid("5e1c8b0e-2f6d-4a57-a0c4-3b7f9d1e2a22"));
        }
    }

    public abstract partial class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> _servers = new Dictionary<Guid, IExternalServer>();
        protected ExternalService(ExternalServiceId id) { ServiceId = id; }
        public ExternalServiceId ServiceId { get; }
        public bool IsRegisteredServerId(Guid serverId) => _servers.ContainsKey(serverId);

        public void AddServer(IExternalServer server)
        {
            if (!server.GetServiceId().Equals(ServiceId) || _servers.ContainsKey(server.GetServerId()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The server does not belong to this service or is already registered.");
            _servers[server.GetServerId()] = server;
        }
    }

    public partial class MultiServerService : ExternalService
    {
        private List<Guid> _active = new List<Guid>();
        public MultiServerService(ExternalServiceId id) : base(id) { }
        public IList<Guid> GetActiveServerIds() => _active.ToList();

        public void SetActiveServers(IList<Guid> serverIds)
        {
            if (serverIds.Any(id => !IsRegisteredServerId(id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only registered servers can be active.");
            _active = serverIds.ToList();
        }
    }

    public partial class SingleServerService : ExternalService
    {
        private Guid _active;
        public SingleServerService(ExternalServiceId id) : base(id) { }

        public void SetActiveServer(Guid serverId)
        {
            if (!IsRegisteredServerId(serverId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only a registered server can be active.");
            _active = serverId;
        }
    }

    /// <summary>The host's services: drawing servers may be many at once, the click handler one.</summary>
    public static partial class ExternalServiceRegistry
    {
        /// <summary>
        /// Only these two services exist here, so GetService gives null for any other id, while the
        /// host registers many more built-in services.
        /// </summary>
        private static readonly List<ExternalService> Services = new List<ExternalService>
        {
            new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService),
            new SingleServerService(ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService)
        };

        public static ExternalService? GetService(ExternalServiceId serviceId) => Services.FirstOrDefault(s => s.ServiceId.Equals(serviceId));
    }
}
