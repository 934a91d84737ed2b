namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// An element that can be placed on a sheet: legend, schedule, drafting view or detail group.
    /// </summary>
    public class PlacedElementInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
