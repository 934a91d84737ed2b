namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A view template read from the model; ViewType is the view's ViewType name.
    /// </summary>
    public class ViewTemplateInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ViewType { get; set; }
    }
}
