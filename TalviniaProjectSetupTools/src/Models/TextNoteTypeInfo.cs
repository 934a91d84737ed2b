namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A text note type read from the model.
    /// </summary>
    public class TextNoteTypeInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string FamilyName { get; set; }
    }
}
