using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A level row with its own tick. Several wrappers may share one LevelInfo, so each tab keeps
    /// its own selection while edits to the info are seen by all.
    /// </summary>
    public class SelectableLevel : INotifyPropertyChanged
    {
        private bool _isSelected;

        public SelectableLevel(LevelInfo info)
        {
            Info = info;
        }

        public LevelInfo Info { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
