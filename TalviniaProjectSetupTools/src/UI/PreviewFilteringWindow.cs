/*
 * Edits preview filter rules on a copy of the caller's settings. The caller's own rule objects are
 * left unchanged, and the edited copy is read from Settings after OK. The field and operator
 * option lists are copied into the window's own collections, with a "(none)" field added for the
 * per-rule field choice. DataContext is the window itself, so the view binds to Settings and these
 * collections.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class PreviewFilteringWindow
    {
        public PreviewFilteringSettings Settings { get; private set; }

        public ObservableCollection<PreviewFilterFieldOption> FilterFields { get; } = new ObservableCollection<PreviewFilterFieldOption>();
        public ObservableCollection<PreviewFilterFieldOption> FilterFieldsWithNone { get; } = new ObservableCollection<PreviewFilterFieldOption>();
        public ObservableCollection<PreviewFilterOperatorOption> FilterOperators { get; } = new ObservableCollection<PreviewFilterOperatorOption>();

        public PreviewFilteringWindow(PreviewFilteringSettings currentSettings, ObservableCollection<PreviewFilterFieldOption> filterFields, ObservableCollection<PreviewFilterOperatorOption> filterOperators)
        {
            InitializeComponent();

            // Edits go to new rule objects; the field and operator option objects are still shared
            // with the caller.
            Settings = CloneSettings(currentSettings);

            // The placeholder goes in first so it sits at index 0, which BtnClear relies on;
            // FilterFields does not get it.
            FilterFieldsWithNone.Add(new PreviewFilterFieldOption { DisplayName = "(none)", PropertyName = "" });
            foreach (var f in filterFields)
            {
                FilterFields.Add(f);
                FilterFieldsWithNone.Add(f);
            }
            foreach (var o in filterOperators)
                FilterOperators.Add(o);

            // If no operator has key "Contains", FirstOrDefault returns null and such rules keep a
            // null operator.
            foreach (var rule in Settings.FilterRules)
            {
                if (rule.SelectedOperator == null)
                    rule.SelectedOperator = FilterOperators.FirstOrDefault(o => o.OperatorKey == "Contains");
            }

            DataContext = this;
        }

        /// <summary>
        /// Copies field, operator and value into new rules, then pads with blank rules to at least
        /// 6; for example, 2 source rules become 2 copies plus 4 blanks. More than 6 source rules
        /// are all kept, and a null source or rule list gives 6 blanks.
        /// </summary>
        private PreviewFilteringSettings CloneSettings(PreviewFilteringSettings source)
        {
            var clone = new PreviewFilteringSettings();
            if (source?.FilterRules == null)
            {
                while (clone.FilterRules.Count < 6)
                    clone.FilterRules.Add(new PreviewFilterRule());
                return clone;
            }
            foreach (var r in source.FilterRules)
                clone.FilterRules.Add(new PreviewFilterRule { SelectedField = r.SelectedField, SelectedOperator = r.SelectedOperator, Value = r.Value });
            while (clone.FilterRules.Count < 6)
                clone.FilterRules.Add(new PreviewFilterRule());
            return clone;
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            var none = FilterFieldsWithNone.FirstOrDefault();
            var defaultOp = FilterOperators.FirstOrDefault(o => o.OperatorKey == "Contains");
            foreach (var rule in Settings.FilterRules)
            {
                rule.SelectedField = none;
                rule.SelectedOperator = defaultOp;
                rule.Value = "";
            }
            // Setting DataContext to null and back makes every binding read the reset rule values
            // again.
            DataContext = null;
            DataContext = this;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
