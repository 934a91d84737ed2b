// Stand-in for the host's API: a document's units (lengths in millimetres unless set otherwise).
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Units _units = new Units();
        public Units GetUnits() => _units;
    }
}
