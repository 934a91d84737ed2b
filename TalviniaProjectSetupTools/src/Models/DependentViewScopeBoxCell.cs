/*
 * Holds one dependent view's scope box choice: the column it sits in, the boxes offered for
 * selection, and the chosen box with its id mirrored alongside. Each setter with a backing field
 * notifies only when the value actually changes.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Talvinia.ProjectSetupTools.Models
{
    public class DependentViewScopeBoxCell : INotifyPropertyChanged
    {
        private int _columnIndex;
        private long _selectedScopeBoxId;
        private ScopeBoxInfo _selectedScopeBox;

        public int ColumnIndex
        {
            get { return _columnIndex; }
            set { if (_columnIndex != value) { _columnIndex = value; OnPropertyChanged(); } }
        }

        public ObservableCollection<ScopeBoxInfo> AvailableScopeBoxes { get; set; } = new ObservableCollection<ScopeBoxInfo>();

        public long SelectedScopeBoxId
        {
            get { return _selectedScopeBoxId; }
            // Setting the id alone neither looks up nor changes SelectedScopeBox, so code that
            // needs the object must set SelectedScopeBox instead.
            set { if (_selectedScopeBoxId != value) { _selectedScopeBoxId = value; OnPropertyChanged(); } }
        }

        public ScopeBoxInfo SelectedScopeBox
        {
            get { return _selectedScopeBox; }
            set
            {
                if (!Equals(_selectedScopeBox, value))
                {
                    _selectedScopeBox = value;
                    // A null selection stores id 0, while selecting a box with Id 42 stores 42.
                    // The field is written directly and both events are raised, so a binding on
                    // either property refreshes.
                    _selectedScopeBoxId = value?.Id ?? 0L;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedScopeBoxId));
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
