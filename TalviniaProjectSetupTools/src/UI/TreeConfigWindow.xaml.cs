/*
 * Lets the user edit a private copy of a tree configuration's rules in a DataGrid and hands back a
 * cleaned snapshot when a save button closes the window. The constructor clones the incoming rules
 * into Config, and the grid binds straight to that copy. Values chosen in combo or checkbox cells,
 * or pasted from the clipboard, are copied to the other selected rows through
 * ApplyValueToSelectedRows and ApplyValueToRule, with a trailing number counted up in some
 * columns. Two flags, _isApplyingMultiEdit and _modifierSelectionInProgress, stop those copies
 * from setting off further copies. Each rule's FilteredTemplates list is rebuilt whenever its view
 * type changes, and CSV or JSON import replaces Config.Rules outright.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Talvinia.ProjectSetupTools.Models;
using Microsoft.Win32;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class TreeConfigWindow : Window
    {
        /// <summary>
        /// Working copy the grid edits. After either save button it is replaced by CreateSnapshot's
        /// result, so a caller that sees DialogResult true reads rules without blank rows.
        /// </summary>
        public ProjectSetupTreeConfig Config { get; private set; }
        /// <summary>
        /// Set to true only by BtnSaveFuture_Click and to false by BtnSave_Click. Both set
        /// DialogResult to true, so this flag is what tells the two saves apart.
        /// </summary>
        public bool IsGlobalSaveRequested { get; private set; }
        /// <summary>
        /// Last selection recorded by DgTreeConfig_SelectionChanged. It is read only by
        /// HandlePaste, as its final fallback for finding a source row.
        /// </summary>
        private List<TreeConfigRule> _multiSelectCache = new List<TreeConfigRule>();

        /// <summary>
        /// Template list that UpdateRuleFilteredTemplates filters into each rule's
        /// FilteredTemplates.
        /// </summary>
        private List<ViewTemplateInfo> _availableViewTemplates;
        /// <summary>
        /// Names used to build each cloned rule's DraftingViews option entries. The schedule and
        /// legend lists below play the same role for Schedules and Legends.
        /// </summary>
        private readonly List<string> _availableDraftingViews;
        private readonly List<string> _availableSchedules;
        private readonly List<string> _availableLegends;
        /// <summary>
        /// Raw view type names. The constructor puts "NA" in front of them to form the View Type
        /// column's choices.
        /// </summary>
        private readonly List<string> _availableViewTypes;
        /// <summary>
        /// True while ApplyValueToSelectedRows is writing into the other rows. The selection and
        /// combo handlers return early while it is set, so writes caused by the fill never start a
        /// second, nested fill.
        /// </summary>
        private bool _isApplyingMultiEdit = false;
        /// <summary>
        /// True from a Ctrl- or Shift-click on a checkbox or combo box until a Background-priority
        /// dispatcher pass clears it. While it is set, ApplyValueToSelectedRows does nothing, so
        /// value changes caused by the click do not spread to the selection.
        /// </summary>
        private bool _modifierSelectionInProgress = false;

        public TreeConfigWindow(ProjectSetupTreeConfig config, IEnumerable<string> availableViewTypes, IEnumerable<ViewTemplateInfo> availableViewTemplates, IEnumerable<string> availableDraftingViews, IEnumerable<string> availableSchedules, IEnumerable<string> availableLegends)
        {
            InitializeComponent();
            // Null sequences become empty lists, so every later loop over these fields can run
            // without null checks.
            _availableViewTemplates = availableViewTemplates?.ToList() ?? new List<ViewTemplateInfo>();
            _availableDraftingViews = availableDraftingViews?.ToList() ?? new List<string>();
            _availableSchedules = availableSchedules?.ToList() ?? new List<string>();
            _availableLegends = availableLegends?.ToList() ?? new List<string>();
            _availableViewTypes = availableViewTypes?.ToList() ?? new List<string>();

            // This must follow the list assignments above, because CloneConfigForEdit fills option
            // lists and filtered templates from those fields.
            Config = CloneConfigForEdit(config);

            // "NA" comes first so any rule can be set to no view type. It is the same placeholder
            // that cloning and ApplyValueToRule use for a blank view type.
            var viewTypesWithNA = new List<string> { "NA" };
            viewTypesWithNA.AddRange(_availableViewTypes);
            colViewType.ItemsSource = viewTypesWithNA;

            // The grid binds to the cloned rule list, so edits change only this copy and never the
            // caller's config until a save hands back a snapshot.
            dgTreeConfig.ItemsSource = Config.Rules;
        }

        private void DgTreeConfig_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while rows are being filled, or before the grid exists,
            // leave the cached set untouched.
            if (_isApplyingMultiEdit || dgTreeConfig == null)
                return;

            // Cache the selected rows so that clicking into a cell editor
            // (which can clear the DataGrid selection) doesn't lose the target set.
            _multiSelectCache = GetSelectedRulesFromGrid();
        }

        /// <summary>
        /// Collects the selected TreeConfigRule items in SelectedItems order. Non-rule items such
        /// as the new-item placeholder are skipped, and duplicates are removed by the HashSet. The
        /// result is empty when nothing is selected.
        /// </summary>
        private List<TreeConfigRule> GetSelectedRulesFromGrid()
        {
            var result = new List<TreeConfigRule>();
            var seen = new HashSet<TreeConfigRule>();

            if (dgTreeConfig == null)
                return result;

            foreach (var item in dgTreeConfig.SelectedItems)
            {
                if (item is TreeConfigRule rule && seen.Add(rule))
                    result.Add(rule);
            }

            return result;
        }

        /// <summary>
        /// Returns every row that may be the target of a batch operation (paste/fill):
        /// the rows currently selected in the DataGrid (which may span multiple
        /// Ctrl+ / Shift+ ranges).
        /// </summary>
        private List<TreeConfigRule> GetMultiEditTargets(TreeConfigRule source)
        {
            return GetSelectedRulesFromGrid();
        }

        /// <summary>
        /// Handles commits from editors that are not text boxes. It reads the chosen value and
        /// spreads it to the other selected rows. The committed row's own binding has already
        /// stored the value, which is why ApplyValueToSelectedRows skips the source row.
        /// </summary>
        private void DgTreeConfig_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits and rows that are not rules, such as the placeholder row, are
            // ignored.
            if (e.EditAction != DataGridEditAction.Commit || !(e.Row?.Item is TreeConfigRule rule))
                return;
            if (e.EditingElement is TextBox)
                return; // text columns rely on their own binding commit.

            // The header text is the key that ApplyValueToRule switches on, so a column header
            // must match one of those case strings exactly for its value to spread.
            string columnHeader = e.Column?.Header?.ToString();
            if (string.IsNullOrWhiteSpace(columnHeader))
                return;

            // Read the combo box's current state; SelectedItem can be null
            // while SelectedValue still holds the intended selection.
            object selected = null;
            if (e.EditingElement is ComboBox combo)
            {
                selected = combo.SelectedItem ?? combo.SelectedValue;
            }
            else if (e.EditingElement is FrameworkElement frameworkElement)
            {
                // A template column's editor is a container rather than the combo itself, so the
                // first ComboBox among its visual descendants is used.
                var childCombo = FindVisualChild<ComboBox>(frameworkElement);
                if (childCombo != null)
                    selected = childCombo.SelectedItem ?? childCombo.SelectedValue;
            }

            if (selected == null)
            {
                if (e.EditingElement is TextBox textBox)
                    selected = textBox.Text ?? "";
            }

            // A checkbox editor, or a template with no combo box, leaves selected null, so nothing
            // is copied to other rows.
            if (selected == null)
                return;

            // These five columns count up a trailing number across the rows below the source. For
            // example, "P05" on the source row becomes "P06" and "P07" on the next two selected
            // rows.
            bool incrementStrings = columnHeader == "D" || columnHeader == "#" || columnHeader == "Type"
                || columnHeader == "Name" || columnHeader == "Discipline";
            ApplyValueToSelectedRows(rule, columnHeader, selected, incrementStrings);
        }

        private void TreeConfigComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isApplyingMultiEdit)
                return;
            if (sender is not ComboBox combo || combo.DataContext is not TreeConfigRule source)
                return;

            // Only respond to genuine, user-driven selection changes. The DataGrid
            // may fire SelectionChanged with no added items (for example when a cell
            // is recycled); reacting to those would write a stale value into every row.
            if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin)
                return;
            if (e.AddedItems.Count == 0)
                return;

            // The header comes from the DataGridCell that contains the combo and falls back to the
            // grid's current column, so the right column is found even when that cell is not
            // current.
            string header = GetColumnHeader(combo);
            if (string.IsNullOrWhiteSpace(header))
                return;

            // The value is captured now, before the deferred call, so the fill uses the selection
            // as it stood when the event fired.
            object value = combo.SelectedItem ?? combo.SelectedValue;
            // Defer the apply so it runs after the current selection change has completed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // No incrementStrings argument is passed, so every other selected row receives
                // exactly the same value.
                ApplyValueToSelectedRows(source, header, value);
            }));
        }

        /// <summary>
        /// For the drafting view, schedule and legend combos, the value to spread is read from the
        /// source rule's matching property once the drop-down closes, not from the combo's
        /// SelectedItem.
        /// </summary>
        private void TreeConfigMultiSelectCombo_DropDownClosed(object sender, EventArgs e)
        {
            if (_isApplyingMultiEdit)
                return;
            if (sender is not ComboBox combo || combo.DataContext is not TreeConfigRule source)
                return;

            string header = GetColumnHeader(combo);
            if (string.IsNullOrWhiteSpace(header))
                return;

            // Take the value of the edited column from the source rule.
            object value = header switch
            {
                "Drafting View" => source.DraftingView,
                "Schedule" => source.Schedule,
                "Legend" => source.Legend,
                _ => null
            };
            // Combos in any other column map to null here, so closing their drop-down copies
            // nothing.
            if (value == null)
                return;

            ApplyValueToSelectedRows(source, header, value);
        }

        private void DgTreeConfig_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The bit test also matches Ctrl+Shift+V and similar combinations. Any other key
            // passes through untouched.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // If the focused element is already a TextBox, let it handle the paste natively
                if (FindAncestor<TextBox>(e.OriginalSource as System.Windows.DependencyObject ?? Keyboard.FocusedElement as System.Windows.DependencyObject) != null)
                {
                    return;
                }

                HandlePaste();
                // Marking the key handled stops the DataGrid from running its own handling for the
                // same keystroke after the custom paste.
                e.Handled = true;
            }
        }

        // A Ctrl- or Shift-click on a checkbox or combo box inside a row is turned into a
        // row selection operation, so that multi-row selection also works from those
        // controls. Clicks inside a TextBox are left alone so text cells stay editable.
        private void DgTreeConfig_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dgTreeConfig == null)
                return;

            // The modifier state comes from the Keyboard class at the moment the button goes down,
            // not from the event arguments.
            bool isControl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (!isControl && !isShift)
                return;

            var originalSource = e.OriginalSource as System.Windows.DependencyObject;
            if (originalSource == null)
                return;

            // Bail out if the click landed inside a TextBox so that
            // Ctrl-clicking inside a text cell still behaves normally.
            if (FindAncestor<TextBox>(originalSource) != null)
                return;

            // Only clicks that land on a CheckBox or ComboBox are rerouted. Modifier-clicks
            // elsewhere fall through to the DataGrid's own selection handling.
            if (FindAncestor<CheckBox>(originalSource) == null && FindAncestor<ComboBox>(originalSource) == null)
                return;

            DataGridRow row = FindAncestor<DataGridRow>(originalSource);
            // The new-item placeholder row can never join the selection.
            if (row == null || row.IsNewItem || row.Item == null || row.Item == CollectionView.NewItemPlaceholder)
                return;

            // The flag is raised before the commits below, so values those commits push into the
            // rules are not spread to the other selected rows.
            _modifierSelectionInProgress = true;
            try
            {
                // Leave edit mode before changing the selection; failures here are ignored.
                try { dgTreeConfig.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
                try { dgTreeConfig.CommitEdit(DataGridEditingUnit.Row, true); } catch { }

                ApplyModifierRowSelection(dgTreeConfig, row.Item, isShift);
                // Mark the click handled so it doesn't fall through to the DataGrid's own
                // selection rules and overwrite the multi-selection we just built.
                e.Handled = true;
            }
            finally
            {
                // Clear the flag on a later dispatcher cycle so changes caused by the
                // selection manipulation above don't start a multi-edit.
                Dispatcher.BeginInvoke(new Action(() => _modifierSelectionInProgress = false),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// With Shift, replaces the selection with the contiguous range between the anchor and the
        /// clicked row, counted in Items order. Without Shift (the Ctrl case), toggles only the
        /// clicked row. Either way the clicked row becomes current, so it acts as the anchor for
        /// the next Shift-click.
        /// </summary>
        private static void ApplyModifierRowSelection(DataGrid grid, object item, bool shift)
        {
            if (shift)
            {
                // The current item serves as anchor only while it is still selected. Otherwise
                // SelectedItem is used instead.
                object anchor = grid.CurrentItem;
                if (anchor == null || anchor == CollectionView.NewItemPlaceholder
                    || !grid.SelectedItems.Contains(anchor))
                {
                    anchor = grid.SelectedItem;
                }

                var visible = grid.Items.Cast<object>()
                    .Where(i => i != null && i != CollectionView.NewItemPlaceholder)
                    .ToList();

                // Worked example: with the anchor at index 5 and the click at index 2, rows 2
                // through 5 are selected. With no usable anchor, the range starts at index 0.
                int anchorIndex = anchor != null ? visible.IndexOf(anchor) : 0;
                int clickIndex = visible.IndexOf(item);
                if (anchorIndex < 0) anchorIndex = 0;
                // If the clicked item is not among the listed items, the selection is left
                // unchanged. This return also skips the current-item update below.
                if (clickIndex < 0) return;

                int start = Math.Min(anchorIndex, clickIndex);
                int end = Math.Max(anchorIndex, clickIndex);
                grid.SelectedItems.Clear();
                for (int i = start; i <= end; i++)
                    grid.SelectedItems.Add(visible[i]);
            }
            else
            {
                if (grid.SelectedItems.Contains(item))
                    grid.SelectedItems.Remove(item);
                else
                    grid.SelectedItems.Add(item);
            }

            grid.CurrentItem = item;
            if (grid.Columns.Count > 0)
            {
                // Keeps the current column when there is one, otherwise uses the first column, so
                // CurrentCell always points at a real column of the clicked row.
                var col = grid.CurrentColumn ?? grid.Columns[0];
                grid.CurrentCell = new DataGridCellInfo(item, col);
            }
        }

        /// <summary>
        /// Checks the starting node itself before climbing. It returns null on reaching a node that
        /// is not visual, such as a content element inside text, rather than passing it to
        /// VisualTreeHelper.GetParent.
        /// </summary>
        private static T FindAncestor<T>(System.Windows.DependencyObject node) where T : System.Windows.DependencyObject
        {
            // Walk the visual tree and stop at any node that is not a Visual or Visual3D,
            // since VisualTreeHelper.GetParent only accepts visual nodes.
            while (node != null)
            {
                if (node is T hit)
                    return hit;

                if (!(node is System.Windows.Media.Visual) && !(node is System.Windows.Media.Media3D.Visual3D))
                    return null;

                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            }
            return null;
        }

        private void HandlePaste()
        {
            try
            {
                string text = Clipboard.GetText();
                if (string.IsNullOrEmpty(text) || dgTreeConfig == null)
                    return;

                string[] lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // The source row is the current item, then the first selected rule, then the first
                // row of the cached selection.
                TreeConfigRule sourceRow = dgTreeConfig.CurrentItem as TreeConfigRule
                    ?? GetSelectedRulesFromGrid().FirstOrDefault()
                    ?? _multiSelectCache.FirstOrDefault();
                if (sourceRow == null)
                    return;

                var targetRows = GetMultiEditTargets(sourceRow);
                if (targetRows.Count == 0)
                    return;

                string columnHeader = dgTreeConfig.CurrentColumn?.Header?.ToString();
                if (string.IsNullOrWhiteSpace(columnHeader))
                    return;

                bool incrementStrings = columnHeader == "D" || columnHeader == "#" || columnHeader == "Type"
                    || columnHeader == "Name" || columnHeader == "Discipline";

                // Rows are filled in SelectedItems order, not visual order. For example, a single
                // line "V-01" pasted into "Name" on three rows gives "V-01", "V-02" and "V-03".
                for (int i = 0; i < targetRows.Count; i++)
                {
                    string lineValue = i < lines.Length ? lines[i] : lines[0];
                    string appliedValue = incrementStrings && i > 0 && lines.Length == 1
                        ? TryIncrementString(lines[0], i)
                        : lineValue;
                    ApplyValueToRule(targetRows[i], columnHeader, appliedValue);
                }

                // Items.Refresh repaints rows whose properties changed outside their bindings.
                // Failures are ignored.
                try { dgTreeConfig.Items.Refresh(); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies a value from the source row to every other selected row, working top to bottom in
        /// visual order, and leaves the source row untouched. With incrementStrings, only rows
        /// below the source count up. For example, with the source at ordered index 1 holding
        /// "L01", row 0 gets "L01" while rows 2 and 3 get "L02" and "L03".
        /// </summary>
        private void ApplyValueToSelectedRows(TreeConfigRule source, string header, object value, bool incrementStrings = false)
        {
            if (_modifierSelectionInProgress || _isApplyingMultiEdit || source == null || string.IsNullOrWhiteSpace(header))
                return;

            var targetRows = GetMultiEditTargets(source);
            // The source is added when it is not selected so its position can be found. If the
            // list then holds only the source, there is nothing to copy.
            if (!targetRows.Contains(source))
                targetRows.Insert(0, source);
            if (targetRows.Count <= 1)
                return;

            // Preserve visual row order (top to bottom). Ctrl adds at the end,
            // which would otherwise put rows out of sequence in fill order.
            List<TreeConfigRule> orderedRows;
            try
            {
                // Each row is sorted by its position in the grid's Items. OrderBy is stable, so
                // rows with equal keys keep their selection order.
                var all = dgTreeConfig.Items.Cast<object>().ToList();
                orderedRows = targetRows
                    .OrderBy(r => all.IndexOf(r))
                    .ToList();
            }
            catch
            {
                orderedRows = targetRows;
            }

            // If the source is not found, index 0 is used, so every row after the first counts as
            // below it.
            int sourceIndex = orderedRows.IndexOf(source);
            if (sourceIndex < 0)
                sourceIndex = 0;

            // The flag makes handlers triggered by the writes below return early instead of
            // starting nested fills.
            _isApplyingMultiEdit = true;
            try
            {
                for (int i = 0; i < orderedRows.Count; i++)
                {
                    var row = orderedRows[i];
                    if (row == source)
                        continue;

                    object rowValue = value;
                    if (incrementStrings && value is string s && i > sourceIndex)
                    {
                        rowValue = TryIncrementString(s, i - sourceIndex);
                    }

                    ApplyValueToRule(row, header, rowValue);
                }

                // Refresh so the grid repaints the other rows with their new values.
                try { dgTreeConfig.Items.Refresh(); } catch { }
            }
            finally
            {
                _isApplyingMultiEdit = false;
            }
        }

        /// <summary>
        /// Maps a column header to a rule property, turning the value into text and treating null
        /// as an empty string. Blank text is handled per column. Rule Type ignores it, "#" becomes
        /// "1", and View Type, the template columns, Drafting View, Schedule and Legend become
        /// "NA". Discipline, Name, D and Type accept blank text as is. Unknown headers change
        /// nothing.
        /// </summary>
        private void ApplyValueToRule(TreeConfigRule rule, string header, object value)
        {
            if (rule == null || string.IsNullOrWhiteSpace(header))
                return;

            string text = value?.ToString() ?? "";
            switch (header)
            {
                case "Discipline": rule.Discipline = text; break;
                case "Name": rule.Name = text; break;
                case "Rule Type":
                    if (!string.IsNullOrWhiteSpace(text)) rule.RuleType = text;
                    break;
                case "D": rule.DValue = text; break;
                case "Type": rule.TypeValue = text; break;
                case "#": rule.HashValue = string.IsNullOrWhiteSpace(text) ? "1" : text; break;
                // The filtered template list is rebuilt straight after the view type changes, so
                // the template combos offer choices that match the new type.
                case "View Type":
                    rule.ViewType = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    UpdateRuleFilteredTemplates(rule);
                    break;
                case "View Template 2":
                    // The name is added to FilteredTemplates before assignment, so a template that
                    // the view-type filter would hide still appears in that row's combo.
                    EnsureTemplateInList(rule, text);
                    rule.Template2 = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    break;
                case "View Template 3":
                    EnsureTemplateInList(rule, text);
                    rule.Template3 = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    break;
                case "Final Template":
                    EnsureTemplateInList(rule, text);
                    rule.FinalTemplate = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    break;
                case "Drafting View":
                    rule.DraftingView = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    break;
                case "Schedule":
                    rule.Schedule = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    break;
                case "Legend":
                    rule.Legend = string.IsNullOrWhiteSpace(text) ? "NA" : text;
                    break;
            }
        }

        /// <summary>
        /// Adds offset to the run of digits at the end of input and keeps the zero-padded width.
        /// For example, "A-09" with offset 3 has prefix "A-" and number 9, giving "A-12". A number
        /// may grow wider, so "99" plus 1 gives "100". Input with no trailing digits, or digits too
        /// long to parse as a long, is returned unchanged.
        /// </summary>
        private static string TryIncrementString(string input, int offset)
        {
            if (string.IsNullOrEmpty(input) || offset == 0)
                return input;

            var match = Regex.Match(input, @"^(.*?)(\d+)$");
            if (!match.Success)
                return input;

            string prefix = match.Groups[1].Value;
            string numStr = match.Groups[2].Value;
            if (!long.TryParse(numStr, out long numVal))
                return input;

            string newNumStr = (numVal + offset).ToString().PadLeft(numStr.Length, '0');
            return prefix + newNumStr;
        }

        /// <summary>
        /// Prefers the column of the cell that contains the element and falls back to the grid's
        /// current column. It returns null when neither has a header.
        /// </summary>
        private string GetColumnHeader(DependencyObject element)
        {
            var cell = FindVisualParent<DataGridCell>(element);
            if (cell?.Column?.Header != null)
                return cell.Column.Header.ToString();

            return dgTreeConfig?.CurrentColumn?.Header?.ToString();
        }

        /// <summary>
        /// Begins at the parent, so the starting element itself never matches, and returns the
        /// nearest matching ancestor.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is T match)
                    return match;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Searches depth-first, children before siblings, and returns the first match found at any
        /// depth, or null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T match)
                    return match;

                T result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Builds new rule objects, so the caller's config is never edited in place. Null rules are
        /// skipped. Blanks are given defaults: RuleType becomes "Per Level", HashValue "1",
        /// ViewType and the three templates "NA", and null text fields become empty strings. Every
        /// cloned rule is subscribed to Rule_PropertyChanged before it is added.
        /// </summary>
        private ProjectSetupTreeConfig CloneConfigForEdit(ProjectSetupTreeConfig source)
        {
            var clone = new ProjectSetupTreeConfig();
            if (source?.Rules == null)
                return clone;

            foreach (var rule in source.Rules)
            {
                if (rule == null)
                    continue;

                // The template choices are captured here and assigned only after
                // UpdateRuleFilteredTemplates has built the rule's template list.
                string safeT2 = string.IsNullOrWhiteSpace(rule.Template2) ? "NA" : rule.Template2;
                string safeT3 = string.IsNullOrWhiteSpace(rule.Template3) ? "NA" : rule.Template3;
                string safeFinal = string.IsNullOrWhiteSpace(rule.FinalTemplate) ? "NA" : rule.FinalTemplate;
                string safeDrafting = rule.DraftingView;
                string safeSchedule = rule.Schedule;
                string safeLegend = rule.Legend;

                var clonedRule = new TreeConfigRule
                {
                    Discipline = rule.Discipline ?? "",
                    Name = rule.Name ?? "",
                    RuleType = string.IsNullOrWhiteSpace(rule.RuleType) ? "Per Level" : rule.RuleType,
                    DValue = rule.DValue ?? "",
                    TypeValue = rule.TypeValue ?? "",
                    HashValue = string.IsNullOrWhiteSpace(rule.HashValue) ? "1" : rule.HashValue,
                    ViewType = string.IsNullOrWhiteSpace(rule.ViewType) ? "NA" : rule.ViewType
                };

                // Each rule gets its own option entry objects, one per available name, so entries
                // are never shared between rows.
                foreach (var dv in _availableDraftingViews)
                    clonedRule.DraftingViews.Add(new MultiSelectStringInfo { Name = dv });
                foreach (var s in _availableSchedules)
                    clonedRule.Schedules.Add(new MultiSelectStringInfo { Name = s });
                foreach (var l in _availableLegends)
                    clonedRule.Legends.Add(new MultiSelectStringInfo { Name = l });

                clonedRule.DraftingView = safeDrafting;
                clonedRule.Schedule = safeSchedule;
                clonedRule.Legend = safeLegend;

                UpdateRuleFilteredTemplates(clonedRule);

                clonedRule.Template2 = safeT2;
                clonedRule.Template3 = safeT3;
                clonedRule.FinalTemplate = safeFinal;
                // With this subscription, a later change to ViewType rebuilds the rule's template
                // list. Imported rules are subscribed the same way.
                clonedRule.PropertyChanged += Rule_PropertyChanged;
                clone.Rules.Add(clonedRule);
            }

            return clone;
        }

        /// <summary>
        /// Reacts only to ViewType changes and rebuilds that rule's template choices.
        /// </summary>
        private void Rule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TreeConfigRule.ViewType))
            {
                if (sender is TreeConfigRule r)
                {
                    UpdateRuleFilteredTemplates(r);
                }
            }
        }

        /// <summary>
        /// Rebuilds the rule's template choices. "NA" always comes first. Every template follows
        /// when the view type is blank or "NA", or when no kind can be resolved. Otherwise only
        /// templates matching the resolved kind follow. The current selections are saved first, put
        /// back into the list if they were filtered out, and then reassigned, because clearing a
        /// list that a ComboBox is bound to can make it drop its selection.
        /// </summary>
        private void UpdateRuleFilteredTemplates(TreeConfigRule rule)
        {
            string savedT2 = rule.Template2;
            string savedT3 = rule.Template3;
            string savedF = rule.FinalTemplate;

            rule.FilteredTemplates.Clear();
            rule.FilteredTemplates.Add("NA");
            if (string.IsNullOrWhiteSpace(rule.ViewType) || rule.ViewType == "NA")
            {
                foreach (var t in _availableViewTemplates)
                    rule.FilteredTemplates.Add(t.Name);
            }
            else
            {
                // The kind is worked out from the rule's view type and name. When it comes back
                // empty, no filtering is applied.
                string kind = Utilities.ViewTemplateKind.Resolve(null, rule.ViewType, rule.Name, null);
                if (!string.IsNullOrEmpty(kind))
                {
                    var filt = _availableViewTemplates
                        .Where(t => Utilities.ViewTemplateKind.Matches(t, kind))
                        .Select(t => t.Name)
                        .ToList();
                    foreach (var name in filt)
                        rule.FilteredTemplates.Add(name);
                }
                else
                {
                    foreach (var t in _availableViewTemplates)
                        rule.FilteredTemplates.Add(t.Name);
                }
            }

            EnsureTemplateInList(rule, savedT2);
            EnsureTemplateInList(rule, savedT3);
            EnsureTemplateInList(rule, savedF);

            rule.Template2 = savedT2;
            rule.Template3 = savedT3;
            rule.FinalTemplate = savedF;
        }

        /// <summary>
        /// Adds a template name to the rule's choices if it is missing. Blank names and "NA" are
        /// skipped, since "NA" is always already the first entry.
        /// </summary>
        private static void EnsureTemplateInList(TreeConfigRule rule, string templateName)
        {
            if (string.IsNullOrWhiteSpace(templateName) || templateName == "NA")
                return;

            if (!rule.FilteredTemplates.Contains(templateName))
            {
                rule.FilteredTemplates.Add(templateName);
            }
        }

        private void CommitPendingEdits()
        {
            try
            {
                // Moving focus away from the editing cell first, then committing
                // Cell before Row so any dirty cell is committed before the row.
                Keyboard.ClearFocus();
                dgTreeConfig.Focus();
                dgTreeConfig.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                dgTreeConfig.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

                // Flush pending work through the dispatcher so the
                // caller reads fully-committed values.
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
            }
            catch
            {
                // Commit is best-effort; the bindings write straight
                // to the TreeConfigRule instances.
            }
        }

        /// <summary>
        /// Commits any open edit, then copies every rule that has a Discipline or a Name. Rows with
        /// both blank, such as an untouched new row, are left out. Copies are made with CloneData,
        /// and this window does not subscribe to them.
        /// </summary>
        public ProjectSetupTreeConfig CreateSnapshot()
        {
            CommitPendingEdits();

            var snapshot = new ProjectSetupTreeConfig();
            foreach (var rule in Config.Rules)
            {
                if (rule == null)
                    continue;
                if (string.IsNullOrWhiteSpace(rule.Discipline) && string.IsNullOrWhiteSpace(rule.Name))
                    continue;

                snapshot.Rules.Add(rule.CloneData());
            }

            return snapshot;
        }

        /// <summary>
        /// Writes the header plus one line per rule in Config.Rules, in the same 13-column order
        /// that import reads when it finds template columns. Blank rows are included.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                Title = "Export Tree Configuration"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Discipline,Name,RuleType,DValue,TypeValue,HashValue,ViewType,Template2,Template3,FinalTemplate,DraftingView,Schedule,Legend");

                    foreach (var rule in Config.Rules)
                    {
                        // Each field is escaped, so commas and quotes inside values survive the
                        // round trip through ParseCsvLine.
                        sb.AppendLine($"{EscapeCsv(rule.Discipline)},{EscapeCsv(rule.Name)},{EscapeCsv(rule.RuleType)},{EscapeCsv(rule.DValue)},{EscapeCsv(rule.TypeValue)},{EscapeCsv(rule.HashValue)},{EscapeCsv(rule.ViewType)},{EscapeCsv(rule.Template2)},{EscapeCsv(rule.Template3)},{EscapeCsv(rule.FinalTemplate)},{EscapeCsv(rule.DraftingView)},{EscapeCsv(rule.Schedule)},{EscapeCsv(rule.Legend)}");
                    }

                    File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("Exported successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to export: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                Title = "Import Tree Configuration"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The first line is always taken as a header. A file with no data rows returns
                    // before the existing rules are cleared.
                    var lines = File.ReadAllLines(dialog.FileName, Encoding.UTF8);
                    if (lines.Length <= 1)
                        return;

                    // When the header names template columns, index 7 is Template2. Otherwise
                    // index 7 is the final template and the next three are drafting view, schedule
                    // and legend. For example, an 11-field row under a header without template
                    // columns maps fields 7 to 10 to FinalTemplate, DraftingView, Schedule and
                    // Legend.
                    bool hasTemplateColumns = lines[0].IndexOf("Template2", StringComparison.OrdinalIgnoreCase) >= 0 || lines[0].IndexOf("View Template 2", StringComparison.OrdinalIgnoreCase) >= 0;

                    Config.Rules.Clear();

                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i]))
                            continue;

                        var cols = ParseCsvLine(lines[i]);
                        if (cols.Count >= 7)
                        {
                            string t2 = "NA";
                            string t3 = "NA";
                            string finalT = "NA";
                            string drafting = "NA";
                            string schedule = "NA";
                            string legend = "NA";

                            // A row with 13 or more fields is read in the full layout even when
                            // the header does not mention templates.
                            if (hasTemplateColumns || cols.Count >= 13)
                            {
                                t2 = cols.Count >= 8 ? cols[7] : "NA";
                                t3 = cols.Count >= 9 ? cols[8] : "NA";
                                finalT = cols.Count >= 10 ? cols[9] : "NA";
                                drafting = cols.Count >= 11 ? cols[10] : "NA";
                                schedule = cols.Count >= 12 ? cols[11] : "NA";
                                legend = cols.Count >= 13 ? cols[12] : "NA";
                            }
                            else
                            {
                                finalT = cols.Count >= 8 ? cols[7] : "NA";
                                drafting = cols.Count >= 9 ? cols[8] : "NA";
                                schedule = cols.Count >= 10 ? cols[9] : "NA";
                                legend = cols.Count >= 11 ? cols[10] : "NA";
                            }

                            // The first seven fields are taken exactly as read, with no defaults.
                            // Only the three template fields turn blank into "NA".
                            var rule = new TreeConfigRule
                            {
                                Discipline = cols[0],
                                Name = cols[1],
                                RuleType = cols[2],
                                DValue = cols[3],
                                TypeValue = cols[4],
                                HashValue = cols[5],
                                ViewType = cols[6],
                                Template2 = string.IsNullOrWhiteSpace(t2) ? "NA" : t2,
                                Template3 = string.IsNullOrWhiteSpace(t3) ? "NA" : t3,
                                FinalTemplate = string.IsNullOrWhiteSpace(finalT) ? "NA" : finalT,
                                DraftingView = drafting,
                                Schedule = schedule,
                                Legend = legend
                            };
                            // Builds the template choices from the imported view type. Templates
                            // the filter would hide are kept in the list.
                            UpdateRuleFilteredTemplates(rule);
                            rule.PropertyChanged += Rule_PropertyChanged;
                            Config.Rules.Add(rule);
                        }
                    }

                    MessageBox.Show("Imported successfully.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to import: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Config is replaced by the snapshot, so the caller receives rules without blank rows.
        /// IsGlobalSaveRequested stays false.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingEdits();
            Config = CreateSnapshot();
            IsGlobalSaveRequested = false;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Identical to BtnSave_Click except that IsGlobalSaveRequested is set to true for the
        /// caller.
        /// </summary>
        private void BtnSaveFuture_Click(object sender, RoutedEventArgs e)
        {
            CommitPendingEdits();
            Config = CreateSnapshot();
            IsGlobalSaveRequested = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Wraps a value in quotes when it contains a comma, a double quote or a line feed,
        /// doubling any quotes inside. For example, 5"x8", A becomes "5""x8"", A". Null and empty
        /// values become an empty field.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Splits one CSV line with a quote-aware state machine. Commas inside quotes are kept, and
        /// a doubled quote inside quotes yields one quote character. For example, a,"b,c","d""e"
        /// gives a, b,c and d"e. It always returns at least one field, and a trailing comma adds an
        /// empty last field.
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '\"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '\"')
                        {
                            current.Append('\"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else
                {
                    if (c == '\"')
                    {
                        inQuotes = true;
                    }
                    else if (c == ',')
                    {
                        result.Add(current.ToString());
                        current.Clear();
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
            }
            result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// Projects each rule onto the flat DTO and writes indented JSON. Null properties are left
        /// out of the output.
        /// </summary>
        private void BtnExportJson_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                Title = "Export Tree Configuration as JSON"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var dtos = Config.Rules.Select(rule => new TreeConfigRuleDto
                    {
                        Discipline = rule.Discipline,
                        Name = rule.Name,
                        RuleType = rule.RuleType,
                        DValue = rule.DValue,
                        TypeValue = rule.TypeValue,
                        HashValue = rule.HashValue,
                        ViewType = rule.ViewType,
                        Template2 = rule.Template2,
                        Template3 = rule.Template3,
                        FinalTemplate = rule.FinalTemplate,
                        DraftingView = rule.DraftingView,
                        Schedule = rule.Schedule,
                        Legend = rule.Legend
                    }).ToList();

                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };
                    string json = System.Text.Json.JsonSerializer.Serialize(dtos, options);
                    File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
                    MessageBox.Show("Exported successfully.", "Export JSON", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to export: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnImportJson_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                Title = "Import Tree Configuration from JSON"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string json = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                    // Default serializer options match property names case-sensitively, so the
                    // file's names must match the DTO exactly, as the JSON export writes them.
                    var dtos = System.Text.Json.JsonSerializer.Deserialize<List<TreeConfigRuleDto>>(json);

                    // An empty array or a literal null shows a warning and keeps the current
                    // rules.
                    if (dtos == null || dtos.Count == 0)
                    {
                        MessageBox.Show("The JSON file contains no rules.", "Import JSON", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    Config.Rules.Clear();

                    foreach (var dto in dtos)
                    {
                        // Missing (null) properties get defaults. Template2 and Template3 also
                        // turn blank strings into "NA", while the other fields keep blank strings
                        // as written.
                        var rule = new TreeConfigRule
                        {
                            Discipline = dto.Discipline ?? "",
                            Name = dto.Name ?? "",
                            RuleType = dto.RuleType ?? "Per Level",
                            DValue = dto.DValue ?? "",
                            TypeValue = dto.TypeValue ?? "",
                            HashValue = dto.HashValue ?? "1",
                            ViewType = dto.ViewType ?? "NA",
                            Template2 = string.IsNullOrWhiteSpace(dto.Template2) ? "NA" : dto.Template2,
                            Template3 = string.IsNullOrWhiteSpace(dto.Template3) ? "NA" : dto.Template3,
                            FinalTemplate = dto.FinalTemplate ?? "NA",
                            DraftingView = dto.DraftingView ?? "NA",
                            Schedule = dto.Schedule ?? "NA",
                            Legend = dto.Legend ?? "NA"
                        };
                        UpdateRuleFilteredTemplates(rule);
                        rule.PropertyChanged += Rule_PropertyChanged;
                        Config.Rules.Add(rule);
                    }

                    MessageBox.Show("Imported successfully.", "Import JSON", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to import: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Flat data shape for JSON import and export. It holds only the thirteen stored fields and
        /// none of the rule's option lists or filtered templates.
        /// </summary>
        private class TreeConfigRuleDto
        {
            public string Discipline { get; set; }
            public string Name { get; set; }
            public string RuleType { get; set; }
            public string DValue { get; set; }
            public string TypeValue { get; set; }
            public string HashValue { get; set; }
            public string ViewType { get; set; }
            public string Template2 { get; set; }
            public string Template3 { get; set; }
            public string FinalTemplate { get; set; }
            public string DraftingView { get; set; }
            public string Schedule { get; set; }
            public string Legend { get; set; }
        }
    }
}
