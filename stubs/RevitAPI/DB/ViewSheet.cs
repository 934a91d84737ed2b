// Stand-in for the host's API: sheets. A new sheet holds an instance of its title block; its
// outline is the title block's box. Sheet numbers are unique in the document.
namespace Autodesk.Revit.DB
{
    public partial class ViewSheet : View
    {
        private string _sheetNumber = "";

        public string SheetNumber
        {
            get => _sheetNumber;
            set
            {
                if (string.IsNullOrEmpty(value) || Document.Elements.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.SheetNumber, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number \"" + value + "\" is empty or already in use.");
                var old = _sheetNumber;
                _sheetNumber = value;
                Journal(() => _sheetNumber = old);
            }
        }

        public BoundingBoxUV Outline
        {
            get
            {
                var box = Document.Elements.FirstOrDefault(e => e.OwnerViewId == Id && e.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks)?.get_BoundingBox(this);
                return box is null ? new BoundingBoxUV(0, 0, 0, 0) : new BoundingBoxUV(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
            }
        }

        public ISet<ElementId> GetAllViewports()
            => new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));

        /// <summary>Takes the next free number A101, A102, ... and places the title block type at the origin.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var symbol = document.GetElement(titleBlockTypeId) as FamilySymbol;
            // An invalid or non-title-block id throws here, whereas Revit's ViewSheet.Create
            // accepts ElementId.InvalidElementId and makes a sheet with no title block.
            if (symbol?.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The title block type does not exist.");
            var sheet = NewView(document, new ViewSheet(), ElementId.InvalidElementId, ViewType.DrawingSheet, FreeName(document, ViewType.DrawingSheet, "Unnamed"));
            int n = 101;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + n)) n++;
            sheet.SheetNumber = "A" + n;
            var titleBlock = document.AddElement(new FamilyInstance { Category = symbol.Category, OwnerViewId = sheet.Id });
            titleBlock.Name = symbol.Name;
            titleBlock.TypeId = symbol.Id;
            titleBlock.BoundingBox = symbol.BoundingBox;
            return sheet;
        }
    }
}
