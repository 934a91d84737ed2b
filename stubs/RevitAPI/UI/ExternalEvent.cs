// Stand-in for the host's API: external events. Raise only marks the event; its handler runs
// when the host next idles (UIApplication.Idle, played by the example host or a test).
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public bool IsPending { get; private set; }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            if (IsPending) return ExternalEventRequest.Pending;
            IsPending = true;
            lock (Raised) Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            _disposed = true;
            IsPending = false;
            lock (Raised) Raised.Remove(this);
        }

        /// <summary>Runs the handlers of the events raised so far, each once, in the order raised.</summary>
        internal static void RunRaised(UIApplication application)
        {
            List<ExternalEvent> due;
            lock (Raised) { due = Raised.ToList(); Raised.Clear(); }
            foreach (var raised in due)
            {
                raised.IsPending = false;
                raised._handler.Execute(application);
            }
        }
    }
}
