namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved preview sort rule; the field is kept by its property name.
    /// </summary>
    public class PreviewSortRuleProfile
    {
        public string FieldPropertyName { get; set; } = "";
        public bool IsAscending { get; set; } = true;
        public bool ShowHeader { get; set; }
        public bool BlankLine { get; set; }
    }
}
