/*
 * Holds one selectable element row for a copy list. Only IsSelected raises change notification, so
 * a bound checkbox stays in sync, while the other properties are plain data that bindings read
 * once.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Models
{
    public class CopyItemRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // The event fires on every set, even when the new value equals the old one.
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string Name { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public ElementId ElementId { get; set; }
        public string CategoryName { get; set; }

        /// <summary>
        /// Returns "Family - Type" when both parts are non-empty; for example, FamilyName "Door"
        /// and TypeName "900" give "Door - 900". Otherwise it returns Name, or the literal
        /// "Unknown" if Name is also empty. No change event is raised for it, so later edits to the
        /// parts are not shown by a binding.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(FamilyName) && !string.IsNullOrEmpty(TypeName))
                {
                    return FamilyName + " - " + TypeName;
                }
                if (!string.IsNullOrEmpty(Name))
                {
                    return Name;
                }
                return "Unknown";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
