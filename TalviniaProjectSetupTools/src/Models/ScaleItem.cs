namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A view scale choice: Value is the ratio's denominator (50 for 1 : 50), 0 for the custom entry.
    /// </summary>
    public class ScaleItem
    {
        public int Value { get; set; }
        public string DisplayName { get; set; } = "";
        public bool IsCustom { get; set; }
    }
}
