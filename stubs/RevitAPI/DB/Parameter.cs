// Stand-in for the host's API: element parameters (by built-in id, name or GUID).
namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    public partial class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter builtIn) : base(name) { BuiltInParameter = builtIn; Id = new ElementId(builtIn); }
        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id { get; internal set; }
    }

    public partial class Parameter
    {
        private object? _value;

        public Parameter(Element element, Definition definition, ElementId id, StorageType storageType, object? value)
        {
            Element = element;
            Definition = definition;
            Id = id;
            StorageType = storageType;
            _value = value;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public ElementId Id { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsShared => GUID != Guid.Empty;
        public Guid GUID { get; set; }
        public bool HasValue => _value is not null;

        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public string? AsString() => StorageType == StorageType.String ? _value as string : null;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// A Double shows here as a plain number with up to three decimals and no unit. Revit
        /// formats it with the document's units.
        /// </summary>
        public string? AsValueString() => StorageType switch
        {
            StorageType.String => _value as string,
            StorageType.ElementId => Element.Document.GetElement(AsElementId())?.Name,
            StorageType.Double => AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            _ => _value?.ToString()
        };

        public bool Set(double value) => StorageType == StorageType.Double && Assign(value);
        public bool Set(int value) => StorageType == StorageType.Integer && Assign(value);
        public bool Set(string value) => StorageType == StorageType.String && Assign(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Assign(value);

        /// <summary>
        /// On a read-only parameter Set returns false here, where Revit throws
        /// InvalidOperationException. IsReadOnly can also be set in this stub, unlike Revit.
        /// </summary>
        private bool Assign(object value)
        {
            if (IsReadOnly) return false;
            var old = _value;
            _value = value;
            Element.Journal(() => _value = old);
            Element.OnParameterChanged(this);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        public ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
