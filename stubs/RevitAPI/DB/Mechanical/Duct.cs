// Stand-in for the host's API: ducts, round or rectangular by their type.
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct : MEPCurve
    {
        /// <summary>
        /// IsPlaceholder can be set here, while Revit's Duct.IsPlaceholder is read-only.
        /// </summary>
        public bool IsPlaceholder { get; set; }
        protected override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        protected override BuiltInParameter WidthParameter => BuiltInParameter.RBS_CURVE_WIDTH_PARAM;
        protected override BuiltInParameter HeightParameter => BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;
        protected override ConnectorProfileType Profile => (Document?.GetElement(GetTypeId()) as DuctType)?.Shape ?? ConnectorProfileType.Round;

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var duct = Create(document, new Duct(), BuiltInCategory.OST_DuctCurves, ductTypeId, levelId, startPoint, endPoint);
            duct.AddParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, StorageType.ElementId, systemTypeId);
            // New ducts get a fixed size of 1.0, as a diameter or as a width and height depending
            // on the type's shape. Revit takes the size from the duct type's settings instead.
            if (duct.Profile == ConnectorProfileType.Round)
                duct.AddParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, 1.0);
            else
            {
                duct.AddParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, 1.0);
                duct.AddParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, 1.0);
            }
            return duct;
        }
    }
}
