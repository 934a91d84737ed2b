namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A view family type read from the model; ViewFamily is the ViewFamily name.
    /// </summary>
    public class ViewFamilyTypeInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ViewFamily { get; set; }
    }
}
