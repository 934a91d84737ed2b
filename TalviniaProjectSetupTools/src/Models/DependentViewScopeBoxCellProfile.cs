namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved child scope box of one dependent-view column.
    /// </summary>
    public class DependentViewScopeBoxCellProfile
    {
        public int ColumnIndex { get; set; }
        public long ScopeBoxId { get; set; }
        public string ScopeBoxName { get; set; } = "";
    }
}
