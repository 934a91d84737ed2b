/*
 * Describes a linked model instance and builds the text shown for it, which depends on whether the
 * link is loaded.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class LinkedModelInfo : INotifyPropertyChanged
    {
        public long InstanceId { get; set; }

        public string Name { get; set; } = "";
        public string DocumentTitle { get; set; } = "";

        public bool IsLoaded { get; set; }

        /// <summary>
        /// A loaded link named "Site" with title "Block A" shows "Site - Block A", and with a blank
        /// title just "Site". An unloaded link shows "Site (Unloaded)" and ignores the title.
        /// </summary>
        public string DisplayName =>
            IsLoaded
                ? (string.IsNullOrWhiteSpace(DocumentTitle) ? Name : $"{Name} - {DocumentTitle}")
                : $"{Name} (Unloaded)";

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
