// Stand-in for the host's API: the project base point and the survey point. Position is the
// point in the model's internal coordinates; SharedPosition is that point in the document's
// shared coordinates (its active project location).
namespace Autodesk.Revit.DB
{
    public partial class BasePoint : Element
    {
        private bool _clipped;

        public bool IsShared => Category?.BuiltInCategory == BuiltInCategory.OST_SharedBasePoint;
        public XYZ Position => (Location as LocationPoint)?.Point ?? XYZ.Zero;
        public XYZ SharedPosition => Document.ActiveProjectLocation.ToShared(Position);
        public bool Clipped { get => _clipped; set { var old = _clipped; _clipped = value; Journal(() => _clipped = old); } }

        public static BasePoint GetProjectBasePoint(Document document) => Find(document, BuiltInCategory.OST_ProjectBasePoint);
        public static BasePoint GetSurveyPoint(Document document) => Find(document, BuiltInCategory.OST_SharedBasePoint);

        private static BasePoint Find(Document document, BuiltInCategory category)
            => document.Elements.OfType<BasePoint>().FirstOrDefault(b => b.Category?.BuiltInCategory == category)
               ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no such base point.");

        /// <summary>Stand-in helper: adds the project base point (or, shared, the survey point) at an internal point.</summary>
        public static BasePoint Add(Document document, bool shared, XYZ position)
        {
            var point = document.AddElement(new BasePoint { Location = new LocationPoint(position) });
            point.Category = document.GetCategory(shared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint);
            return point;
        }
    }
}
