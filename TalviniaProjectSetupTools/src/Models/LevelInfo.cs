using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A level read from the model, with the user's level code and custom name.
    /// </summary>
    public class LevelInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter notifies even when the value is unchanged, unlike the dependent-view
        /// models, which compare first.
        /// </summary>
        private long _id;
        private string _name;
        private double _elevation;
        /// <summary>
        /// String fields start as null, not as empty strings as in the profile classes.
        /// </summary>
        private string _levelCode;
        private string _customName;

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

        public double Elevation
        {
            get => _elevation;
            set { _elevation = value; OnPropertyChanged(); }
        }

        public string LevelCode
        {
            get => _levelCode;
            set { _levelCode = value; OnPropertyChanged(); }
        }

        public string CustomName
        {
            get => _customName;
            set { _customName = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
