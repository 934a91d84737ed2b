// Stand-in for the host's API: straight MEP runs (pipes, ducts, conduits, cable trays) on a line.
// Each has two End connectors that follow its location line; its size lives in the host's
// built-in parameters, and its model box is the line's box grown by half its size.
namespace Autodesk.Revit.DB
{
    public abstract partial class MEPCurve : Element
    {
        private XYZ? _widthDirection;

        protected MEPCurve()
        {
            ConnectorManager = new ConnectorManager(this, new[] { 0, 1 }.Select(end =>
                new Connector(this, end, ConnectorType.End, () => Profile, () => EndFrame(end))));
        }

        public ConnectorManager ConnectorManager { get; }
        public Level? ReferenceLevel => Document?.GetElement(LevelId) as Level;
        /// <summary>Stand-in helper: the system the run belongs to.</summary>
        public MEPSystem? MEPSystem { get; set; }
        public double Diameter => get_Parameter(DiameterParameter)?.AsDouble() ?? 0;
        public double Width => get_Parameter(WidthParameter)?.AsDouble() ?? 0;
        public double Height => get_Parameter(HeightParameter)?.AsDouble() ?? 0;

        protected virtual BuiltInParameter DiameterParameter => BuiltInParameter.INVALID;
        protected virtual BuiltInParameter WidthParameter => BuiltInParameter.INVALID;
        protected virtual BuiltInParameter HeightParameter => BuiltInParameter.INVALID;
        protected virtual ConnectorProfileType Profile => ConnectorProfileType.Round;

        /// <summary>Stand-in rule: half the largest cross-section dimension.</summary>
        internal double HalfSize => Math.Max(Diameter, Math.Max(Width, Height)) / 2;

        /// <summary>Stand-in: the direction of the cross-section's width, horizontal unless rotated.</summary>
        internal XYZ WidthDirection
        {
            get
            {
                if (_widthDirection is not null) return _widthDirection;
                var direction = Line.Direction;
                var horizontal = XYZ.BasisZ.CrossProduct(direction);
                return horizontal.GetLength() > 1e-9 ? horizontal.Normalize() : XYZ.BasisX;
            }
            set { var old = _widthDirection; _widthDirection = value; Journal(() => _widthDirection = old); }
        }

        private Line Line => (Line)((LocationCurve)Location!).Curve;

        private Transform EndFrame(int end)
        {
            var outward = end == 0 ? -Line.Direction : Line.Direction;
            var width = WidthDirection;
            return new Transform(Transform.Identity) { Origin = Line.GetEndPoint(end), BasisX = width, BasisY = outward.CrossProduct(width), BasisZ = outward };
        }

        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            var box = base.get_BoundingBox(view);
            if (box is null || BoundingBox is not null) return box;
            var grow = new XYZ(HalfSize, HalfSize, HalfSize);
            return new BoundingBoxXYZ { Min = box.Min - grow, Max = box.Max + grow };
        }

        protected internal override void OnDeleted() => ConnectorManager.DisconnectAll();

        /// <summary>Stand-in helper for the Create methods: a new run on the line from start to end.</summary>
        internal static T Create<T>(Document document, T curve, BuiltInCategory category, ElementId typeId, ElementId levelId, XYZ start, XYZ end) where T : MEPCurve
        {
            document.AddElement(curve);
            curve.Category = document.GetCategory(category);
            curve.TypeId = typeId;
            curve.LevelId = levelId;
            curve.Location = new LocationCurve(Line.CreateBound(start, end));
            curve.InitializeNewModelElement();
            return curve;
        }
    }
}
