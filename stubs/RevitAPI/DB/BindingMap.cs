// Stand-in for the host's API: project parameter bindings. Binding a definition to categories
// gives the elements of those categories (instances or types) the parameter, without a value.
// As in the host, a shared definition is kept under its SharedParameterElement's internal
// definition, so iterating the map gives internal definitions only.
namespace Autodesk.Revit.DB
{
    public partial class BindingMap
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, Binding>> _items = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document) { _document = document; }

        /// <summary>The same definition object, or a shared definition with the same GUID.</summary>
        public bool Contains(Definition key) => IndexOf(key) >= 0;

        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) => Insert(key, item);

        public bool Insert(Definition key, Binding item)
        {
            if (Contains(key) || item is not ElementBinding binding) return false;
            if (key is ExternalDefinition shared) key = SharedParameterElement.For(_document, shared).Definition;
            _items.Add(new KeyValuePair<Definition, Binding>(key, item));
            _document.Record(() => _items.RemoveAt(IndexOf(key)));
            Bind(key, binding);
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId) => ReInsert(key, item);

        public bool ReInsert(Definition key, Binding item)
        {
            int index = IndexOf(key);
            if (index < 0) return Insert(key, item);
            if (item is not ElementBinding binding) return false;
            var old = _items[index];
            _items[index] = new KeyValuePair<Definition, Binding>(old.Key, item);
            _document.Record(() => _items[index] = old);
            Bind(old.Key, binding);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items.ToList());

        private int IndexOf(Definition key)
        {
            // Stored keys are internal definitions only, so a shared definition not yet bound matches none.
            if (key is ExternalDefinition shared) key = SharedParameterElement.Find(_document, shared.GUID)?.Definition ?? key;
            return _items.FindIndex(kv => ReferenceEquals(kv.Key, key));
        }

        private void Bind(Definition key, ElementBinding binding)
        {
            if (key is not InternalDefinition definition || _document.GetElement(definition.Id) is not SharedParameterElement shared) return;
            foreach (var element in _document.Elements)
            {
                if (element.Category is not { } category || !binding.Categories.Contains(category)) continue;
                if ((element is ElementType) != (binding is TypeBinding) || element.get_Parameter(shared.GuidValue) is not null) continue;
                element.AddParameter(shared.Name, shared.StorageType, null, shared.GuidValue);
            }
        }
    }
}
