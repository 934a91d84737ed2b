// Stand-in for the host's API: schedules placed on sheets.
namespace Autodesk.Revit.DB
{
    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Point is fixed after Create here, while in Revit it can be set to move the schedule on
        /// the sheet.
        /// </summary>
        public XYZ Point { get; private set; } = XYZ.Zero;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet || document.GetElement(scheduleId) is not ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet or the schedule does not exist.");
            return document.AddElement(new ScheduleSheetInstance { ScheduleId = scheduleId, Point = origin, OwnerViewId = viewSheetId });
        }
    }
}
