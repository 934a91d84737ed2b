// Stand-in for the host's API: sets of categories.
namespace Autodesk.Revit.DB
{
    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
