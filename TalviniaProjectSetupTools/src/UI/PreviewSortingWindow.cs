/*
 * Edits preview sort rules and the ItemizeEveryInstance flag on a copy of the caller's settings,
 * which the caller reads from Settings after OK. The sort field options are copied into two lists,
 * and only one of them gets a "(none)" entry. The first rule defaults to the SheetNumber field,
 * and Reset rebuilds the four default rules.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class PreviewSortingWindow
    {
        public PreviewSortingSettings Settings { get; private set; }

        public ObservableCollection<PreviewSortFieldOption> SortFields { get; } = new ObservableCollection<PreviewSortFieldOption>();
        public ObservableCollection<PreviewSortFieldOption> SortFieldsWithNone { get; } = new ObservableCollection<PreviewSortFieldOption>();

        public PreviewSortingWindow(PreviewSortingSettings currentSettings, ObservableCollection<PreviewSortFieldOption> sortFields)
        {
            InitializeComponent();

            Settings = CloneSettings(currentSettings);
            foreach (var f in sortFields)
            {
                SortFields.Add(f);
                SortFieldsWithNone.Add(f);
            }
            // The placeholder is inserted at index 0 after the copy, so it heads
            // SortFieldsWithNone only.
            SortFieldsWithNone.Insert(0, new PreviewSortFieldOption { DisplayName = "(none)", PropertyName = "" });

            // Falls back to the first field when no SheetNumber option exists, and to null when
            // sortFields is empty.
            if (Settings.SortRules.Count > 0 && Settings.SortRules[0].SelectedField == null)
                Settings.SortRules[0].SelectedField = SortFields.FirstOrDefault(f => f.PropertyName == "SheetNumber") ?? SortFields.FirstOrDefault();

            DataContext = this;
        }

        /// <summary>
        /// Pads to at least 4 rules; for example, 1 source rule becomes 1 copy plus 3 blanks. A
        /// null source gives 4 blanks and ItemizeEveryInstance true.
        /// </summary>
        private PreviewSortingSettings CloneSettings(PreviewSortingSettings source)
        {
            var clone = new PreviewSortingSettings { ItemizeEveryInstance = source?.ItemizeEveryInstance ?? true };
            if (source?.SortRules == null)
            {
                while (clone.SortRules.Count < 4)
                    clone.SortRules.Add(new PreviewSortRule());
                return clone;
            }
            foreach (var r in source.SortRules)
                clone.SortRules.Add(new PreviewSortRule { SelectedField = r.SelectedField, IsAscending = r.IsAscending, ShowHeader = r.ShowHeader, BlankLine = r.BlankLine });
            while (clone.SortRules.Count < 4)
                clone.SortRules.Add(new PreviewSortRule());
            return clone;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Unlike the constructor, there is no first-field fallback here, so the first rule's field
        /// is null when no SheetNumber option exists.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            var defaultField = SortFields.FirstOrDefault(f => f.PropertyName == "SheetNumber");
            Settings.SortRules.Clear();
            Settings.SortRules.Add(new PreviewSortRule { SelectedField = defaultField, IsAscending = true, ShowHeader = false, BlankLine = false });
            Settings.SortRules.Add(new PreviewSortRule());
            Settings.SortRules.Add(new PreviewSortRule());
            Settings.SortRules.Add(new PreviewSortRule());
            Settings.ItemizeEveryInstance = true;
            // Setting DataContext to null and back makes the bindings pick up the replaced rules
            // and the flag.
            DataContext = null;
            DataContext = this;
        }
    }
}
