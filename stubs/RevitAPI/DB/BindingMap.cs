// Stand-in for the host's API: project parameter bindings. Binding a definition to categories
// gives the elements of those categories (instances or types) the parameter, without a value.
namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinition : Definition
    {
        private readonly ForgeTypeId _groupTypeId;

        /// <summary>Stand-in helper: a shared parameter definition as a shared parameter file would give it.</summary>
        public ExternalDefinition(string name, Guid guid, StorageType storageType, ForgeTypeId? groupTypeId = null) : base(name)
        {
            GUID = guid;
            StorageType = storageType;
            _groupTypeId = groupTypeId ?? new ForgeTypeId("");
        }

        public Guid GUID { get; }
        public StorageType StorageType { get; }
        public ForgeTypeId GetGroupTypeId() => _groupTypeId;
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public partial class BindingMap
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, Binding>> _items = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document) { _document = document; }

        public int Size => _items.Count;

        /// <summary>The same definition object, or a shared definition with the same GUID.</summary>
        public bool Contains(Definition key) => IndexOf(key) >= 0;

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) => Insert(key, item);

        public bool Insert(Definition key, Binding item)
        {
            if (Contains(key) || item is not ElementBinding binding) return false;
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
            => _items.FindIndex(kv => ReferenceEquals(kv.Key, key) || (kv.Key is ExternalDefinition a && key is ExternalDefinition b && a.GUID == b.GUID));

        private void Bind(Definition key, ElementBinding binding)
        {
            if (key is not ExternalDefinition shared) return;
            foreach (var element in _document.Elements)
            {
                if (element.Category is not { } category || !binding.Categories.Contains(category)) continue;
                if ((element is ElementType) != (binding is TypeBinding) || element.get_Parameter(shared.GUID) is not null) continue;
                element.AddParameter(shared.Name, shared.StorageType, null, shared.GUID);
            }
        }
    }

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
