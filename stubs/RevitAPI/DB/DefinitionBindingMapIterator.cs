// Stand-in for the host's API: an iterator over a binding map's definitions and bindings.
namespace Autodesk.Revit.DB
{
    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }

        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _items.Count;
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
    }
}
