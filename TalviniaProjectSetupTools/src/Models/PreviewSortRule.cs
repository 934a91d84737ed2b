/*
 * Describes one level of preview sorting: a chosen field option, a direction, and header and
 * blank-line flags. PreviewSortFieldOption pairs a label with a property name, and ToString
 * returns the label so list controls show it. PreviewSortRule raises PropertyChanged for each
 * change, and a change of field also raises HasField.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class PreviewSortFieldOption
    {
        public string DisplayName { get; set; } = "";
        public string PropertyName { get; set; } = "";

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class PreviewSortRule : INotifyPropertyChanged
    {
        private PreviewSortFieldOption _selectedField;
        /// <summary>
        /// New rules sort ascending; header and blank-line flags start off.
        /// </summary>
        private bool _isAscending = true;
        private bool _showHeader;
        private bool _blankLine;

        public PreviewSortFieldOption SelectedField
        {
            get => _selectedField;
            set
            {
                // PreviewSortFieldOption does not override Equals, so this is a reference
                // comparison.
                if (!Equals(_selectedField, value))
                {
                    _selectedField = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasField));
                }
            }
        }
        /// <summary>
        /// True only when a field is picked and its PropertyName is non-blank; an option with just
        /// a DisplayName gives false.
        /// </summary>
        public bool HasField => SelectedField != null && !string.IsNullOrWhiteSpace(SelectedField.PropertyName);

        public bool IsAscending
        {
            get => _isAscending;
            set
            {
                if (_isAscending != value)
                {
                    _isAscending = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowHeader
        {
            get => _showHeader;
            set
            {
                if (_showHeader != value)
                {
                    _showHeader = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool BlankLine
        {
            get => _blankLine;
            set
            {
                if (_blankLine != value)
                {
                    _blankLine = value;
                    OnPropertyChanged();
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
