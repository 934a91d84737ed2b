namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// One field choice for a preview filter; ToString returns its display name.
    /// </summary>
    public class PreviewFilterFieldOption
    {
        public string DisplayName { get; set; } = "";
        public string PropertyName { get; set; } = "";

        public override string ToString() => DisplayName;
    }
}
