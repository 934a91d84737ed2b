/*
 * Holds the preview's ordered sort rules and an itemize-every-instance flag that starts true. Only
 * the flag raises PropertyChanged; SortRules reports its own adds and removes as an
 * ObservableCollection, but replacing the whole collection raises nothing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class PreviewSortingSettings : INotifyPropertyChanged
    {
        private bool _itemizeEveryInstance = true;

        public ObservableCollection<PreviewSortRule> SortRules { get; set; } = new ObservableCollection<PreviewSortRule>();
        public bool ItemizeEveryInstance
        {
            get => _itemizeEveryInstance;
            set { if (_itemizeEveryInstance != value) { _itemizeEveryInstance = value; OnPropertyChanged(); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
