// Stand-in for the host's API: a view placed on a sheet. A view goes on one sheet only (legends
// on many); schedules go on sheets as schedule instances instead.
namespace Autodesk.Revit.DB
{
    public partial class Viewport : Element
    {
        public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        private XYZ BoxCenter { get; set; } = XYZ.Zero;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet || document.GetElement(viewId) is not View view) return false;
            if (view is ViewSheet || view is ViewSchedule || view.IsTemplate) return false;
            return view.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId);
        }

        /// <summary>The view's sheet number parameter then shows the sheet it is on.</summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            var sheet = (ViewSheet)document.GetElement(viewSheetId)!;
            var viewport = document.AddElement(new Viewport { SheetId = viewSheetId, ViewId = viewId, BoxCenter = point, OwnerViewId = viewSheetId });
            viewport.Category = document.GetCategory(BuiltInCategory.OST_Viewports);
            viewport.TypeId = document.GetDefaultElementTypeId(ElementTypeGroup.ViewportType);
            if (document.GetElement(viewId)!.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER) is { } number)
            {
                number.IsReadOnly = false;
                number.Set(sheet.SheetNumber);
                number.IsReadOnly = true;
            }
            return viewport;
        }
    }
}
