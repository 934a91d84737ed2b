using System.Collections.ObjectModel;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// The preview's filter rows; every row with a field chosen must pass for an item to show.
    /// </summary>
    public class PreviewFilteringSettings
    {
        public ObservableCollection<PreviewFilterRule> FilterRules { get; set; } = new ObservableCollection<PreviewFilterRule>();
    }
}
