/*
 * Saves one level's selection: its Revit id and name, whether it is selected, and a user code and
 * custom name.
 */
namespace Talvinia.ProjectSetupTools.Models
{
    public class SelectableLevelProfile
    {
        public long Id { get; set; }

        public string RevitName { get; set; } = "";

        public bool IsSelected { get; set; }

        public string LevelCode { get; set; } = "";
        public string CustomName { get; set; } = "";
    }
}
