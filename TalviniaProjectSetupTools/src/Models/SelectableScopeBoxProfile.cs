/*
 * Saves one scope box's selection: id, Revit name, selected flag, code, custom name, view title
 * and scale. Scale defaults to 0, unlike PreviewItem.ViewScale's 100.
 */
namespace Talvinia.ProjectSetupTools.Models
{
    public class SelectableScopeBoxProfile
    {
        public long Id { get; set; }

        public string RevitName { get; set; } = "";

        public bool IsSelected { get; set; }

        public string ScopeBoxCode { get; set; } = "";

        public string CustomName { get; set; } = "";
        public string ViewTitle { get; set; } = "";
        public int Scale { get; set; }


    }
}
