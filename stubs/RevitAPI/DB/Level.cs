// Stand-in for the host's API: element types and levels.
namespace Autodesk.Revit.DB
{
    public partial class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }

    public partial class Level : Element
    {
        private double _elevation;

        public double Elevation { get => _elevation; set { var old = _elevation; _elevation = value; Journal(() => _elevation = old); } }

        public static Level Create(Document document, double elevation)
        {
            // Every level made here is named "Level". Revit gives each new level a unique name
            // instead.
            var level = document.AddElement(new Level { Name = "Level", Category = document.GetCategory(BuiltInCategory.OST_Levels) });
            level.Elevation = elevation;
            return level;
        }
    }

    public partial class View : Element
    {
    }
}
