/*
 * Holds one set of naming patterns for views, sheet numbers, sheet names and titles on sheets,
 * plus two switches for the optional view-name and title rules. Each setter stores its value and
 * then notifies listeners by property name, so a bound UI sees every change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    public class NamingSettings : INotifyPropertyChanged
    {
        private string _viewNameRule = string.Empty;
        /// <summary>
        /// The defaults build a sheet number from the {D} and {#} placeholders and a sheet name
        /// from {NAME}. The view-name and title rules start empty.
        /// </summary>
        private string _sheetNumberRule = "{D}-{#}";
        private string _sheetNameRule = "{NAME}";
        private string _titleOnSheetRule = string.Empty;
        private bool _useCustomViewName = false;
        private bool _useTitleOnSheet = false;

        public string ViewNameRule
        {
            get => _viewNameRule;
            // The setter has no equality check, so assigning the same value still raises
            // PropertyChanged.
            set { _viewNameRule = value; OnPropertyChanged("ViewNameRule"); }
        }

        public string SheetNumberRule
        {
            get => _sheetNumberRule;
            set { _sheetNumberRule = value; OnPropertyChanged("SheetNumberRule"); }
        }

        public string SheetNameRule
        {
            get => _sheetNameRule;
            set { _sheetNameRule = value; OnPropertyChanged("SheetNameRule"); }
        }

        public string TitleOnSheetRule
        {
            get => _titleOnSheetRule;
            set { _titleOnSheetRule = value; OnPropertyChanged("TitleOnSheetRule"); }
        }

        public bool UseCustomViewName
        {
            get => _useCustomViewName;
            set { _useCustomViewName = value; OnPropertyChanged("UseCustomViewName"); }
        }

        public bool UseTitleOnSheet
        {
            get => _useTitleOnSheet;
            set { _useTitleOnSheet = value; OnPropertyChanged("UseTitleOnSheet"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
