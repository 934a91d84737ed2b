using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A phase read from the model; OriginalName keeps the model's name.
    /// </summary>
    public class PhaseInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter notifies even when the value is unchanged.
        /// </summary>
        private long _id;
        private string _name;
        private string _originalName;
        private string _customName;
        private string _phaseCode;
        private string _phaseFilter;

        public long Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Nothing here ties OriginalName to Name, since each is set separately.
        /// </summary>
        public string OriginalName
        {
            get => _originalName;
            set { _originalName = value; OnPropertyChanged(); }
        }

        public string CustomName
        {
            get => _customName;
            set { _customName = value; OnPropertyChanged(); }
        }

        public string PhaseCode
        {
            get => _phaseCode;
            set { _phaseCode = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// PhaseFilter is held as a string, not an element id.
        /// </summary>
        public string PhaseFilter
        {
            get => _phaseFilter;
            set { _phaseFilter = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
