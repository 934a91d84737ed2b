using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Tree node for the dependent views panel. Either a parent view label
    /// (with children) or a leaf that points at a PreviewItem.
    /// </summary>
    public class DependentPreviewTreeNode : INotifyPropertyChanged
    {
        private bool _isExpanded = true;
        private string _parentViewName = "";

        public string Header { get; set; } = "";
        public string GroupKey { get; set; } = "";

        public bool IsParent { get; set; }                // true for parent rows

        // For parent rows: child leaves
        public ObservableCollection<DependentPreviewTreeNode> Children { get; set; } = new ObservableCollection<DependentPreviewTreeNode>();

        // For leaf rows: embedded preview item
        public PreviewItem PreviewItem { get; set; }

        /// <summary>Editable reference view name, shared across a group.</summary>
        public string ParentViewName
        {
            get { return _parentViewName; }
            set
            {
                // Children are updated only on a real change, so setting the same name again
                // leaves child items as they are.
                if (_parentViewName != value)
                {
                    _parentViewName = value;
                    OnPropertyChanged(nameof(ParentViewName));
                    UpdatePreviewItemsParentName();
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        private void UpdatePreviewItemsParentName()
        {
            // Only parent nodes push the name, to the PreviewItem of each current child. Children
            // added later do not get it until the name changes again.
            if (!IsParent || Children == null) return;
            foreach (var child in Children)
            {
                if (child.PreviewItem != null)
                {
                    child.PreviewItem.ParentViewName = _parentViewName;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
