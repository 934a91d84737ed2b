// Stand-in for the host's API: duct types and their profile.
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctType : ElementType
    {
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
    }
}
