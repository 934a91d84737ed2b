using System.Collections.ObjectModel;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Node of the linked file's sheet tree: a sheet, or a view, schedule, empty or warning entry
    /// under it, told apart by NodeType.
    /// </summary>
    public class LinkedSheetTreeNode
    {
        public string Header { get; set; } = "";
        public string NodeType { get; set; } = "";
        public string SheetNumber { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string ViewName { get; set; } = "";
        public ObservableCollection<LinkedSheetTreeNode> Children { get; } = new ObservableCollection<LinkedSheetTreeNode>();
    }
}
