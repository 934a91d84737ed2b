namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A view reference (or fallback text note) type read from the model.
    /// </summary>
    public class ViewReferenceTypeInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string FamilyName { get; set; }
    }
}
