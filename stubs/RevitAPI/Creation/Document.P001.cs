// Stand-in for the host's creation API: elbows between two MEP curves that meet at a point. The
// elbow's bend radius is one and a half times the run's size, so it takes R·tan(θ/2) off each
// curve's end; the curves are trimmed back to the elbow's connectors and connected to them. The
// connectors follow the fitting's placement when it is turned.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>
        /// Places an elbow from geometry alone: unlike the host, which puts in the elbow family
        /// chosen for the curve's type, this stub makes a bare FamilyInstance with no family type.
        /// The take-off is 3·HalfSize·tan(θ/2), where θ is the angle between the two runs, so a
        /// half-size of 0.125 ft at a 90° bend trims 0.375 ft from each curve.
        /// </summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            if (connector1.Owner is not MEPCurve first || connector2.Owner is not MEPCurve second || connector1.Origin.DistanceTo(connector2.Origin) > 1e-6)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors must be ends of two MEP curves that meet.");
            var vertex = connector1.Origin;
            XYZ into = connector1.CoordinateSystem.BasisZ, outOf = -connector2.CoordinateSystem.BasisZ;
            var bend = into.AngleTo(outOf);
            if (bend < 1e-6 || bend > Math.PI - 1e-6)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An elbow needs two curves at an angle.");
            var radius = first.HalfSize;
            var takeOff = 3 * radius * Math.Tan(bend / 2);
            var firstLine = (Line)((LocationCurve)first.Location!).Curve;
            var secondLine = (Line)((LocationCurve)second.Location!).Curve;
            if (takeOff >= firstLine.Length || takeOff >= secondLine.Length)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is not enough straight length to place the elbow.");

            XYZ firstEnd = vertex - into * takeOff, secondEnd = vertex + outOf * takeOff;
            ((LocationCurve)first.Location!).Curve = connector1.Id == 0 ? Line.CreateBound(firstEnd, firstLine.GetEndPoint(1)) : Line.CreateBound(firstLine.GetEndPoint(0), firstEnd);
            ((LocationCurve)second.Location!).Curve = connector2.Id == 0 ? Line.CreateBound(secondEnd, secondLine.GetEndPoint(1)) : Line.CreateBound(secondLine.GetEndPoint(0), secondEnd);

            var fitting = Owner.AddElement(new FamilyInstance());
            fitting.Category = Owner.GetCategory(first.Category!.BuiltInCategory switch
            {
                BuiltInCategory.OST_DuctCurves => BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_Conduit => BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_CableTray => BuiltInCategory.OST_CableTrayFitting,
                _ => BuiltInCategory.OST_PipeFitting
            });
            fitting.LevelId = first.LevelId;
            fitting.Location = new LocationPoint(vertex);
            fitting.InitializeNewModelElement();
            var width1 = connector1.CoordinateSystem.BasisX;
            var width2 = connector2.CoordinateSystem.BasisX;
            var ends = new[]
            {
                new Connector(fitting, 1, ConnectorType.End, () => connector1.Shape, () => fitting.Placement * Frame(firstEnd, -into, width1)),
                new Connector(fitting, 2, ConnectorType.End, () => connector2.Shape, () => fitting.Placement * Frame(secondEnd, outOf, width2))
            };
            fitting.MEPModel = new MechanicalFitting { ConnectorManager = new ConnectorManager(fitting, ends), PartType = PartType.Elbow };
            var grow = new XYZ(radius, radius, radius);
            var points = new[] { vertex, firstEnd, secondEnd };
            fitting.BoundingBox = new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)) - grow,
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) + grow
            };
            connector1.ConnectTo(ends[0]);
            connector2.ConnectTo(ends[1]);
            return fitting;
        }

        private static Transform Frame(XYZ origin, XYZ outward, XYZ width)
            => new Transform(Transform.Identity) { Origin = origin, BasisX = width, BasisY = outward.CrossProduct(width), BasisZ = outward };
    }
}
