namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved preview filter rule; field and operator are kept by their keys.
    /// </summary>
    public class PreviewFilterRuleProfile
    {
        public string FieldPropertyName { get; set; } = "";
        public string OperatorKey { get; set; } = "Contains";
        public string Value { get; set; } = "";
    }
}
