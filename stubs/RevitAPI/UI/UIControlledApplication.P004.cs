// Stand-in for the host's API: idling and view-activated events of the controlled application,
// raised by what the example host or a test plays.
namespace Autodesk.Revit.UI
{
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
