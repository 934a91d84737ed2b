// Stand-in for the host's API: annotation symbol types.
namespace Autodesk.Revit.DB
{
    public partial class AnnotationSymbolType : FamilySymbol { }
}
