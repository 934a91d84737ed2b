// Stand-in for the host's API: element locations (a point or a curve). Changes are journalled.
namespace Autodesk.Revit.DB
{
    public abstract partial class Location : APIObject
    {
        internal Element? Owner { get; set; }

        public bool Move(XYZ translation) => Transformed(Transform.CreateTranslation(translation));

        public bool Rotate(Line axis, double angle) => Transformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        protected abstract bool Transformed(Transform transform);
    }

    public partial class LocationPoint : Location
    {
        private XYZ _point;
        private double _rotation;
        public LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }

        public XYZ Point { get => _point; set { var old = _point; _point = value; Owner?.Journal(() => _point = old); } }
        /// <summary>
        /// Rotation can be set directly in this stub. In Revit it is read-only and changes only
        /// through Rotate.
        /// </summary>
        public double Rotation { get => _rotation; set { var old = _rotation; _rotation = value; Owner?.Journal(() => _rotation = old); } }

        protected override bool Transformed(Transform transform)
        {
            var oldRotation = _rotation;
            if (!transform.IsTranslation)
            {
                // Only the turn of BasisX about Z is added, whatever the axis. A rotation about a
                // tilted axis therefore counts only its part in the XY plane.
                _rotation += Math.Atan2(transform.BasisX.Y, transform.BasisX.X);
                Owner?.Journal(() => _rotation = oldRotation);
            }
            Point = transform.OfPoint(_point);
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;
        public LocationCurve(Curve curve) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set { var old = _curve; _curve = value; Owner?.Journal(() => { _curve = old; Owner?.OnCurveChanged(); }); Owner?.OnCurveChanged(); }
        }

        protected override bool Transformed(Transform transform) { Curve = _curve.CreateTransformed(transform); return true; }
    }

    public partial class Element
    {
        /// <summary>Stand-in hook: an element whose location curve moved updates what hangs on it (connectors).</summary>
        protected internal virtual void OnCurveChanged() { }
    }
}
