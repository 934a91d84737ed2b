using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Holds one preview filter rule: the chosen field, the chosen operator and the value to
    /// compare against. It notifies a bound view only when a setting actually changes.
    /// </summary>
    public class PreviewFilterRule : INotifyPropertyChanged
    {
        private PreviewFilterFieldOption _selectedField;
        private PreviewFilterOperatorOption _selectedOperator;
        private string _value = "";

        public PreviewFilterFieldOption SelectedField
        {
            get => _selectedField;
            set
            {
                // The option classes do not override Equals, so this check compares references.
                // Choosing a different object with the same names still counts as a change.
                if (!Equals(_selectedField, value))
                {
                    _selectedField = value;
                    OnPropertyChanged(nameof(SelectedField));
                    // HasField and IsEnabled are computed from SelectedField, so the setter raises
                    // their notifications too; otherwise a bound view would keep showing stale
                    // enabled state.
                    OnPropertyChanged(nameof(HasField));
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        public PreviewFilterOperatorOption SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                if (!Equals(_selectedOperator, value))
                {
                    _selectedOperator = value;
                    OnPropertyChanged(nameof(SelectedOperator));
                }
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                // String != compares by ordinal value, so setting the same text again raises no
                // notification.
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// A field whose PropertyName is null, empty or whitespace counts as no field, so the rule
        /// stays disabled.
        /// </summary>
        public bool HasField => SelectedField != null && !string.IsNullOrWhiteSpace(SelectedField.PropertyName);

        public bool IsEnabled => HasField;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
