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

    public partial class UIApplication
    {
        /// <summary>Stand-in helper: the host goes idle; raised external events run their handlers.</summary>
        public void Idle() => ExternalEvent.RunRaised(this);
    }

    public partial class UIControlledApplication
    {
        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs>? Idling;
        public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>? ViewActivated;

        /// <summary>
        /// Stand-in helper: the host goes idle with this application's document open: raised external
        /// events run, then the Idling handlers, with the application as sender.
        /// </summary>
        public void Idle(UIApplication application)
        {
            application.Idle();
            Idling?.Invoke(application, new Autodesk.Revit.UI.Events.IdlingEventArgs());
        }

        /// <summary>Stand-in helper: a person switches the active view.</summary>
        public void ActivateView(UIApplication application, Autodesk.Revit.DB.View view)
        {
            var previous = application.ActiveUIDocument!.ActiveView;
            application.ActiveUIDocument.ActiveView = view;
            ViewActivated?.Invoke(application, new Autodesk.Revit.UI.Events.ViewActivatedEventArgs(view.Document, previous, view));
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs { }

    public partial class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View? previousActiveView, Autodesk.Revit.DB.View currentActiveView)
        {
            Document = document; PreviousActiveView = previousActiveView; CurrentActiveView = currentActiveView;
        }

        public Autodesk.Revit.DB.Document Document { get; }
        public Autodesk.Revit.DB.View? PreviousActiveView { get; }
        public Autodesk.Revit.DB.View CurrentActiveView { get; }
    }
}
