namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A line style (lines subcategory) and its projection graphics style id.
    /// </summary>
    public class LineStyleInfo
    {
        public long GraphicsStyleId { get; set; }
        public string Name { get; set; }
    }
}
