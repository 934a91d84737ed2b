// Stand-in for the host's API: the view windows open on a document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        private readonly Dictionary<ElementId, UIView> _uiViews = new Dictionary<ElementId, UIView>();

        /// <summary>The stand-in shows one window: the active view's.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            if (ActiveView is null) return new List<UIView>();
            if (!_uiViews.TryGetValue(ActiveView.Id, out var uiView)) _uiViews[ActiveView.Id] = uiView = new UIView(ActiveView);
            return new List<UIView> { uiView };
        }
    }
}
