/*
 * Models one level row in the dependent-view grid. It holds an include flag, a parent scope box,
 * and an ordered collection of cells that each hold one scope box choice. Every property setter
 * with a backing field raises change notification only on a real change, and ParentScopeBox keeps
 * the numeric ParentScopeBoxId in step with itself.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// One row per level; each cell holds the selected ScopeBox for a dependent view (one row in a column, wrapping to new columns after N rows)
    /// </summary>
    public class DependentViewGroupRow : INotifyPropertyChanged
    {
        private bool _isEnabled = true;
        private long _parentScopeBoxId;
        private ScopeBoxInfo _parentScopeBox;

        /// <summary>Whether this level is included (checked)</summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Replacing the whole collection raises no change event, so bindings follow only adds and
        /// removes on the existing instance.
        /// </summary>
        public ObservableCollection<DependentViewScopeBoxCell> Cells { get; set; } = new ObservableCollection<DependentViewScopeBoxCell>();

        public long ParentScopeBoxId
        {
            get { return _parentScopeBoxId; }
            // Setting the id alone leaves ParentScopeBox untouched, so the two can disagree until
            // ParentScopeBox is assigned.
            set { if (_parentScopeBoxId != value) { _parentScopeBoxId = value; OnPropertyChanged(); } }
        }

        public ScopeBoxInfo ParentScopeBox
        {
            get { return _parentScopeBox; }
            set
            {
                if (!Equals(_parentScopeBox, value))
                {
                    _parentScopeBox = value;
                    // The id field is written directly rather than through ParentScopeBoxId, and
                    // both events are then raised so controls bound to either property refresh. A
                    // null box stores id 0, and a box with Id 42 stores 42.
                    _parentScopeBoxId = value?.Id ?? 0L;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ParentScopeBoxId));
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no notification; the row's position is expected to be assigned
        /// before binding.
        /// </summary>
        public int RowIndex { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
