// Stand-in for the host's API: the host going idle, played by the example host or a test.
namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>Stand-in helper: the host goes idle; raised external events run their handlers.</summary>
        public void Idle() => ExternalEvent.RunRaised(this);
    }
}
