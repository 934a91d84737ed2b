// Stand-in for the host's API: a category's subcategories by name.
namespace Autodesk.Revit.DB
{
    public partial class CategoryNameMap : IEnumerable<Category>
    {
        private readonly Dictionary<string, Category> _items = new Dictionary<string, Category>();
        public int Size => _items.Count;
        public bool Insert(string name, Category category) { _items[name] = category; return true; }
        public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
