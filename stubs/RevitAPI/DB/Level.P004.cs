// Stand-in for the host's API: the level nearest an elevation.
namespace Autodesk.Revit.DB
{
    public partial class Level
    {
        public static ElementId GetNearestLevelId(Document document, double elevation)
            => document.Elements.OfType<Level>().OrderBy(l => Math.Abs(l.Elevation - elevation)).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }
}
