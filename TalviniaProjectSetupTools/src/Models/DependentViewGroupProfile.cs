using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved dependent-view row: the parent scope box and the child scope box chosen in each column.
    /// </summary>
    public class DependentViewGroupProfile
    {
        public bool IsEnabled { get; set; }
        public long ParentScopeBoxId { get; set; }
        public string ParentScopeBoxName { get; set; } = "";
        public List<DependentViewScopeBoxCellProfile> ChildScopeBoxes { get; set; } = new List<DependentViewScopeBoxCellProfile>();
    }
}
