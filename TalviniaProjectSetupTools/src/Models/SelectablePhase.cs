using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A phase row with its own tick. A new wrapper starts ticked; the window unticks the phases
    /// it must not preselect (Existing, the added Demo phase, the project and general lists).
    /// </summary>
    public class SelectablePhase : INotifyPropertyChanged
    {
        private bool _isSelected = true;

        public SelectablePhase(PhaseInfo info)
        {
            Info = info;
        }

        public PhaseInfo Info { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
