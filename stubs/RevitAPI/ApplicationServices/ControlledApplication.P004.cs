// Stand-in for the host's API: the document-closing event, raised when a document is closed
// through the controlled application.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs>? DocumentClosing;

        /// <summary>Stand-in helper: a person closes the document; handlers hear of it first.</summary>
        public bool CloseDocument(Autodesk.Revit.DB.Document document)
        {
            DocumentClosing?.Invoke(this, new Autodesk.Revit.DB.Events.DocumentClosingEventArgs(document));
            return document.Close(false);
        }
    }
}
