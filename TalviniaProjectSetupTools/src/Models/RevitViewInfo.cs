namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A drafting view, schedule, legend or detail group offered for placement on a sheet.
    /// </summary>
    public class RevitViewInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ElementKind { get; set; }

        /// <summary>
        /// Read from ElementKind, which the window sets to "Detail Group" for group entries.
        /// </summary>
        public bool IsDetailGroup => ElementKind == "Detail Group";
    }
}
