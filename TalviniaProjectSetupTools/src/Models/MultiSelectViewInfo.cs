using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A model view that can be ticked in a rule's multi-select list.
    /// </summary>
    public class MultiSelectViewInfo : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Info is fixed at construction and is not checked for null. Only IsSelected changes and
        /// notifies.
        /// </summary>
        public MultiSelectViewInfo(RevitViewInfo info)
        {
            Info = info;
        }

        public RevitViewInfo Info { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
