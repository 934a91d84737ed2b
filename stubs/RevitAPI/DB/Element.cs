// Stand-in for the host's API: the element base class. Parameters are added by the stand-in's
// own helpers (AddParameter) where the host would define them; changes are journalled so that a
// rolled-back transaction undoes them.
namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private string _name = "";
        private bool _pinned;
        private ElementId _typeId = ElementId.InvalidElementId;
        private ElementId _levelId = ElementId.InvalidElementId;
        private Location? _location;
        private BoundingBoxXYZ? _boundingBox;
        private Category? _category;

        public Document Document { get; internal set; } = null!;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId => Document is null ? "" : $"{Document.Title}-{Id.Value}";
        public bool IsValidObject => Document is not null && Document.Contains(this);

        public virtual string Name { get => _name; set { var old = _name; _name = value; Journal(() => _name = old); } }
        public bool Pinned { get => _pinned; set { var old = _pinned; _pinned = value; Journal(() => _pinned = old); } }
        public ElementId LevelId { get => _levelId; set { var old = _levelId; _levelId = value; Journal(() => _levelId = old); } }
        public virtual Category? Category { get => _category; set { var old = _category; _category = value; Journal(() => _category = old); } }

        public virtual Location? Location
        {
            get => _location;
            set { if (value is not null) value.Owner = this; var old = _location; _location = value; Journal(() => _location = old); }
        }

        /// <summary>Stand-in helper: the box the host would compute from the element's geometry.</summary>
        public BoundingBoxXYZ? BoundingBox { get => _boundingBox; set { var old = _boundingBox; _boundingBox = value; Journal(() => _boundingBox = old); } }

        public virtual BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            if (_boundingBox is not null) return _boundingBox;
            if (_location is LocationCurve lc)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                return new BoundingBoxXYZ
                {
                    Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                    Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))
                };
            }
            if (_location is LocationPoint lp) return new BoundingBoxXYZ { Min = lp.Point, Max = lp.Point };
            return null;
        }

        public ElementId GetTypeId() => _typeId;
        public void ChangeTypeId(ElementId typeId) => TypeId = typeId;
        /// <summary>Stand-in helper: sets the type while a model is built in code.</summary>
        public ElementId TypeId { get => _typeId; set { var old = _typeId; _typeId = value; Journal(() => _typeId = old); } }

        public ParameterSet Parameters => new ParameterSet(_parameters);
        public Parameter? get_Parameter(BuiltInParameter parameter) => _parameters.FirstOrDefault(p => p.Id.Value == (long)parameter);
        public Parameter? get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.GUID == guid);
        public Parameter? get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition.Name);
        public Parameter? LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>Stand-in helper: gives the element a built-in parameter (id is the enum value).</summary>
        public Parameter AddParameter(BuiltInParameter builtIn, StorageType storageType, object? value, bool readOnly = false)
            => AddParameter(new Parameter(this, new InternalDefinition(builtIn.ToString(), builtIn), new ElementId(builtIn), storageType, value) { IsReadOnly = readOnly });

        /// <summary>Stand-in helper: gives the element a project or shared parameter by name.</summary>
        public Parameter AddParameter(string name, StorageType storageType, object? value, Guid guid = default, long id = 0)
            => AddParameter(new Parameter(this, new Definition(name), new ElementId(id != 0 ? id : ProjectParameterIds.TryGetValue(name, out var known) ? known : ProjectParameterIds[name] = 2_000_000 + ProjectParameterIds.Count), storageType, value) { GUID = guid });

        private static readonly Dictionary<string, long> ProjectParameterIds = new Dictionary<string, long>();

        public Parameter AddParameter(Parameter parameter)
        {
            _parameters.RemoveAll(p => p.Id == parameter.Id && p.Definition.Name == parameter.Definition.Name);
            _parameters.Add(parameter);
            Document?.Record(() => _parameters.Remove(parameter));
            return parameter;
        }

        /// <summary>Called after a parameter's value changed; subclasses map parameters onto their own state.</summary>
        protected internal virtual void OnParameterChanged(Parameter parameter) { }

        /// <summary>Journals how to undo a change, so a rolled-back transaction restores it.</summary>
        protected internal void Journal(Action undo) => Document?.Record(undo);

        public void Dispose() { }
    }
}
