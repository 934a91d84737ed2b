namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved tick state of one project tree node, keyed by its slash-joined path.
    /// </summary>
    public class TreeCheckStateProfile
    {
        public string Path { get; set; } = "";
        public bool IsChecked { get; set; }
    }
}
