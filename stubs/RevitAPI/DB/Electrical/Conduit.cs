// Stand-in for the host's API: conduits.
namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit : MEPCurve
    {
        protected override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            var conduit = Create(document, new Conduit(), BuiltInCategory.OST_Conduit, conduitType, levelId, startPoint, endPoint);
            conduit.AddParameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, StorageType.Double, 0.1);
            return conduit;
        }
    }
}
