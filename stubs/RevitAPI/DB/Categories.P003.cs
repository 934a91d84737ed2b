// Stand-in for the host's API: the document's categories by built-in category, as an indexer.
namespace Autodesk.Revit.DB
{
    public partial class Categories
    {
        [System.Runtime.CompilerServices.IndexerName("ItemOf")]
        public Category this[BuiltInCategory category] => get_Item(category);
    }
}
