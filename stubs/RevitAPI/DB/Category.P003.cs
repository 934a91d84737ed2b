// Stand-in for the host's API: subcategories (line styles under Lines) with their graphics styles.
namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();

        internal Category(ElementId id, string name) { Id = id; Name = name; BuiltInCategory = BuiltInCategory.INVALID; CategoryType = CategoryType.Annotation; }

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public GraphicsStyle? GetGraphicsStyle(GraphicsStyleType type) => _styles.TryGetValue(type, out var style) ? style : null;

        /// <summary>Stand-in helper: a new subcategory gets its projection style as an element of the document.</summary>
        public Category AddSubcategory(Document document, string name)
        {
            var style = document.AddElement(new GraphicsStyle { GraphicsStyleType = GraphicsStyleType.Projection });
            style.Name = name;
            var sub = new Category(new ElementId(style.Id.Value + 1_000_000), name);
            sub._styles[GraphicsStyleType.Projection] = style;
            style.GraphicsStyleCategory = sub;
            SubCategories.Insert(name, sub);
            return sub;
        }
    }
}
