// Stand-in for the host's API: in-canvas controls of a document and the handler told of clicks
// on them. Nothing is drawn; the manager keeps the controls by index.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB
{
    public partial class InCanvasControlData
    {
        public InCanvasControlData(string imagePath, XYZ position) { ImagePath = imagePath; Position = position; }
        public string ImagePath { get; set; }
        public XYZ Position { get; set; }
    }

    /// <summary>One placed control as the stand-in keeps it.</summary>
    public sealed class InCanvasControl
    {
        internal InCanvasControl(InCanvasControlData data, ElementId viewId) { Data = data; ViewId = viewId; }
        public InCanvasControlData Data { get; }
        public ElementId ViewId { get; }
    }

    public partial class TemporaryGraphicsManager
    {
        private static readonly ConditionalWeakTable<Document, TemporaryGraphicsManager> Managers = new ConditionalWeakTable<Document, TemporaryGraphicsManager>();
        private readonly Dictionary<int, InCanvasControl> _controls = new Dictionary<int, InCanvasControl>();
        private int _next;

        /// <summary>Stand-in helper: the controls shown now, by index.</summary>
        public IReadOnlyDictionary<int, InCanvasControl> Controls => _controls;

        public static TemporaryGraphicsManager GetTemporaryGraphicsManager(Document document) => Managers.GetValue(document, _ => new TemporaryGraphicsManager());

        public int AddControl(InCanvasControlData data, ElementId dbViewId)
        {
            _controls[_next] = new InCanvasControl(data, dbViewId);
            return _next++;
        }

        public void RemoveControl(int index) => _controls.Remove(index);
    }

    public partial class TemporaryGraphicsCommandData
    {
        public TemporaryGraphicsCommandData(Document document, int index) { Document = document; Index = index; }
        public Document Document { get; }
        public int Index { get; }
    }

    public interface ITemporaryGraphicsHandler : IExternalServer
    {
        void OnClick(TemporaryGraphicsCommandData data);
    }
}
