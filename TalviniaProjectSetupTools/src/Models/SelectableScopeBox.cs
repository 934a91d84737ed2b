using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A scope box row with its own tick; the per-level and per-project lists wrap the same
    /// ScopeBoxInfo.
    /// </summary>
    public class SelectableScopeBox : INotifyPropertyChanged
    {
        private bool _isSelected;

        public SelectableScopeBox(ScopeBoxInfo info)
        {
            Info = info;
        }

        public ScopeBoxInfo Info { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
