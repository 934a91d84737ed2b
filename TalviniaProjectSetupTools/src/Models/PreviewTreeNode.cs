/*
 * Represents one node of the preview tree: a header, a node-type string, an optional PreviewItem
 * and child nodes. IsChecked and IsExpanded start true and raise PropertyChanged. Nothing here
 * passes a check on to children or to the PreviewItem's own IsChecked.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class PreviewTreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// These are plain auto-properties and raise no change events, so later edits do not
        /// refresh a bound view.
        /// </summary>
        public PreviewItem PreviewItem { get; set; }
        public string Header { get; set; } = "";
        public string NodeType { get; set; } = "";

        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(); } }
        }

        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
        }

        public ObservableCollection<PreviewTreeNode> Children { get; set; } = new ObservableCollection<PreviewTreeNode>();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
