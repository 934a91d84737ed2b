// Stand-in for the host's API: categories, one object per built-in category and document.
namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public partial class Category
    {
        internal Category(BuiltInCategory builtIn, string name, CategoryType type)
        {
            BuiltInCategory = builtIn;
            Id = new ElementId(builtIn);
            Name = name;
            CategoryType = type;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        /// <summary>
        /// Always null here, even for subcategories, whereas in the host a subcategory gives its
        /// parent category.
        /// </summary>
        public Category? Parent => null;

        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.get_Item(category);
        /// <summary>
        /// Ids of subcategories made by AddSubcategory give null here, while the host also finds
        /// subcategories by their id.
        /// </summary>
        public static Category? GetCategory(Document document, ElementId categoryId) => Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value) ? GetCategory(document, (BuiltInCategory)(int)categoryId.Value) : null;
    }

    public partial class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> _items = new Dictionary<BuiltInCategory, Category>();

        public Category get_Item(BuiltInCategory category)
        {
            if (!_items.TryGetValue(category, out var found))
            {
                var name = category.ToString().Replace("OST_", "");
                var type = name.Contains("Tag") || name.Contains("Viewport") || name.Contains("TitleBlock") || name.Contains("Lines") || name.Contains("Matchline") || name.Contains("IOS")
                    ? CategoryType.Annotation : CategoryType.Model;
                _items[category] = found = new Category(category, name, type);
            }
            return found;
        }

        public int Size => _items.Count;
        public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Settings
    {
        internal Settings(Document document) { }
        public Categories Categories { get; } = new Categories();
    }

    public partial class Document
    {
        /// <summary>Stand-in helper: the document's category object for a built-in category.</summary>
        public Category GetCategory(BuiltInCategory category) => Settings.Categories.get_Item(category);
    }
}
