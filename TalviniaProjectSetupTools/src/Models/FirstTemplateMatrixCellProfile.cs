namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Saved template choice of one first-template matrix cell.
    /// </summary>
    public class FirstTemplateMatrixCellProfile
    {
        public string Key { get; set; } = "";
        public long LevelId { get; set; }
        public long PhaseId { get; set; }
        public string DisciplineCode { get; set; } = "";
        public string ViewKind { get; set; } = "";
        public long SelectedTemplateId { get; set; }
        public string SelectedTemplateName { get; set; } = "";
    }
}
