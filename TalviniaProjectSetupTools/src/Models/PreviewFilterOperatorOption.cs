namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// One operator choice for a preview filter; ToString returns its display name.
    /// </summary>
    public class PreviewFilterOperatorOption
    {
        public string DisplayName { get; set; } = "";
        public string OperatorKey { get; set; } = "";

        public override string ToString() => DisplayName;
    }
}
