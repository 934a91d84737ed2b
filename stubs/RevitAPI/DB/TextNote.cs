// Stand-in for the host's API: text notes, placed in a view with a text note type.
namespace Autodesk.Revit.DB
{
    public partial class TextNote : Element
    {
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; } = XYZ.Zero;
        public double Rotation { get; private set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (document.GetElement(viewId) is not View) throw new Autodesk.Revit.Exceptions.ArgumentException("The view does not exist.");
            if (document.GetElement(options.TypeId) is not TextNoteType) throw new Autodesk.Revit.Exceptions.ArgumentException("The text note type does not exist.");
            var note = document.AddElement(new TextNote
            {
                Text = text, Coord = position, Rotation = options.Rotation, OwnerViewId = viewId,
                HorizontalAlignment = options.HorizontalAlignment, VerticalAlignment = options.VerticalAlignment
            });
            note.Category = document.GetCategory(BuiltInCategory.OST_TextNotes);
            note.TypeId = options.TypeId;
            return note;
        }
    }
}
