namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A title block type read from the model.
    /// </summary>
    public class TitleBlockInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string FamilyName { get; set; }
    }
}
