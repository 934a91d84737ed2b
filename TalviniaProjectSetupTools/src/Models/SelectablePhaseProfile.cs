/*
 * Saves one phase's selection: id, Revit and original names, selected flag, and a user code,
 * custom name and phase filter, all strings defaulting to empty.
 */
namespace Talvinia.ProjectSetupTools.Models
{
    public class SelectablePhaseProfile
    {
        public long Id { get; set; }

        public string RevitName { get; set; } = "";

        public string OriginalName { get; set; } = "";

        public bool IsSelected { get; set; }

        public string PhaseCode { get; set; } = "";
        public string CustomName { get; set; } = "";
        public string PhaseFilter { get; set; } = "";
    }
}
