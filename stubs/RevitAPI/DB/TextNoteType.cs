// Stand-in for the host's API: text note types.
namespace Autodesk.Revit.DB
{
    public partial class TextNoteType : ElementType { }
}
