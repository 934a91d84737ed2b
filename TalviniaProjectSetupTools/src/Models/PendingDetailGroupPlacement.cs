/*
 * Records a detail group that still has to be placed on a sheet, at the U and V coordinates it
 * should use there.
 */
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Models
{
    public class PendingDetailGroupPlacement
    {
        /// <summary>
        /// SheetId starts as InvalidElementId until a sheet is assigned.
        /// </summary>
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public long GroupTypeId { get; set; }
        public string GroupName { get; set; } = "";
        public string Label { get; set; } = "Detail Group";
        public double U { get; set; }
        public double V { get; set; }
    }
}
