/*
 * Holds one scope box as bindable properties. Each setter stores its value and then raises
 * PropertyChanged with the property's own name, so a bound row redraws after every edit. Unlike
 * the Selectable wrappers, these setters raise the event even when the new value equals the old
 * one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// A scope box read from the model, with the user's code, name, view title and scale.
    /// </summary>
    public class ScopeBoxInfo : INotifyPropertyChanged
    {
        private long _id;
        private string _name;
        private string _customName;
        private string _scopeBoxCode;
        private string _viewTitle;
        private int _scale;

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

        public string CustomName
        {
            get => _customName;
            set { _customName = value; OnPropertyChanged(); }
        }

        public string ScopeBoxCode
        {
            get => _scopeBoxCode;
            set { _scopeBoxCode = value; OnPropertyChanged(); }
        }

        public string ViewTitle
        {
            get => _viewTitle;
            set { _viewTitle = value; OnPropertyChanged(); }
        }

        public int Scale
        {
            get => _scale;
            set { _scale = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters pass no argument. With
        /// no subscriber, the null-conditional skips the call.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
