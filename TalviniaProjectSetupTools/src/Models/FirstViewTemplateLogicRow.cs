/*
 * Holds one level's row of template cells, each found by key, and can raise property-change
 * notifications for a bound view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class FirstViewTemplateLogicRow : INotifyPropertyChanged
    {
        public long LevelId { get; set; }

        public string LevelName { get; set; } = "";

        public ObservableCollection<FirstViewTemplateLogicCell> Cells { get; set; }
            = new ObservableCollection<FirstViewTemplateLogicCell>();

        public FirstViewTemplateLogicCell GetCell(string key)
        {
            // Does a linear scan and returns the first cell whose key matches exactly. It returns
            // null when no cell has the key.
            return Cells.FirstOrDefault(c => c.Key == key);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
