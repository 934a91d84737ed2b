using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved settings that apply to every created view and sheet.
    /// </summary>
    public class GlobalApplyProfile
    {
        /// <summary>
        /// Flags start false and ids start 0, so a new profile has every option off and no element
        /// chosen.
        /// </summary>
        public bool IsViewTemplateLogicEnabled { get; set; }
        public bool IsGlobalTitleBlockApplyEnabled { get; set; }
        public long GlobalTitleBlockId { get; set; }
        public string GlobalTitleBlockName { get; set; } = "";
        public bool IsDependentViewEnabled { get; set; }
        public bool ApplyMatchlines { get; set; }
        public bool DrawMatchlineAsDetailLine { get; set; }
        public long SelectedMatchlineTagId { get; set; }
        public string SelectedMatchlineTagName { get; set; } = "";
        public long SelectedMatchlineStyleId { get; set; }
        public string SelectedMatchlineStyleName { get; set; } = "";
        /// <summary>
        /// Column and row counts of the dependent-view grid. Both are 0 in a new profile.
        /// </summary>
        public int DependentViewColumnCount { get; set; }
        public int DependentViewRowCount { get; set; }
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<DependentViewGroupProfile> DependentViewGroups { get; set; } = new List<DependentViewGroupProfile>();
    }
}
