// Stand-in for the host's API: cable trays (rectangular).
namespace Autodesk.Revit.DB.Electrical
{
    public partial class CableTray : MEPCurve
    {
        protected override BuiltInParameter WidthParameter => BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM;
        protected override BuiltInParameter HeightParameter => BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM;
        protected override ConnectorProfileType Profile => ConnectorProfileType.Rectangular;

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            var tray = Create(document, new CableTray(), BuiltInCategory.OST_CableTray, cableTrayType, levelId, startPoint, endPoint);
            tray.AddParameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, StorageType.Double, 1.0);
            tray.AddParameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, StorageType.Double, 0.5);
            return tray;
        }
    }
}
