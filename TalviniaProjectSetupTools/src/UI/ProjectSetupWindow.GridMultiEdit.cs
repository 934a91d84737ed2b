/*
 * Copies a value edited in one DataGrid row into the other selected rows of the same grid.
 * Non-text cell commits and active combo-box selection changes call ApplyGridValueToSelectedRows.
 * It gathers the target rows, orders them by their position in the grid and writes the value into
 * each through ApplyValueToItem, which maps a column header to a property for each row type. For
 * some headers a trailing number in the text is increased row by row. _isApplyingGridMultiEdit is
 * held true while the writes run, so the selection handlers here ignore events the writes raise;
 * the commit helpers push pending edits into their sources before generation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Splits clipboard text into lines and writes line i into the i-th selected row, in
        /// SelectedItems order, under the current column's header. Rows past the last line get the
        /// first line: three lines A, B, C pasted over five rows give A, B, C, A, A. Any exception
        /// is swallowed, so rows written before a failure keep their new values.
        /// </summary>
        private void HandlePaste(DataGrid dg)
        {
            try
            {
                string text = Clipboard.GetText();
                if (string.IsNullOrEmpty(text)) return;
                // RemoveEmptyEntries drops blank lines, so a trailing newline does not produce an
                // empty value for the next row.
                var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                var selectedItems = dg.SelectedItems.Cast<object>().ToList();
                if (selectedItems.Count == 0) return;
                for (int i = 0; i < selectedItems.Count; i++)
                {
                    string line = i < lines.Length ? lines[i] : lines[0];
                    string? header = dg.CurrentColumn?.Header?.ToString();
                    ApplyValueToItem(selectedItems[i], header, line);
                }
                // Refresh makes the grid re-read the rows so the written values show.
                dg.Items.Refresh();
            }
            catch { }
        }
        private void MultiEditDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while values are being propagated, so selection churn from the writes and
            // the refresh does not replace the cached selection.
            if (_isApplyingGridMultiEdit || sender is not DataGrid grid) return;
            _gridMultiSelectCache[grid] = GetGridSelectedItems(grid);
        }

        /// <summary>
        /// Returns the selection in SelectedItems order with nulls and repeats removed; a null grid
        /// gives an empty list. Repeats are detected by the items' Equals and GetHashCode, so two
        /// distinct rows that compare equal collapse into one.
        /// </summary>
        private static List<object> GetGridSelectedItems(DataGrid? grid)
        {
            var selectedItems = new List<object>();
            var seen = new HashSet<object>();
            if (grid == null) return selectedItems;

            foreach (var item in grid.SelectedItems)
            {
                if (item == null) continue;
                if (!seen.Add(item)) continue;
                selectedItems.Add(item);
            }

            return selectedItems;
        }

        /// <summary>
        /// The captured checkbox range wins only when it holds two or more items; with one item it
        /// falls through to the selection. A new list is returned in both cases, so the caller can
        /// insert into it.
        /// </summary>
        private List<object> GetGridMultiEditTargets(DataGrid? grid, object? source)
        {
            // Priority 1: Use the captured checkbox range if available
            if (_checkboxRangeOverride != null && _checkboxRangeOverride.Count > 1)
                return _checkboxRangeOverride.ToList();

            // Priority 2: Use current grid selection
            return GetGridSelectedItems(grid);
        }

        /// <summary>
        /// Returns without writing while a modifier selection is in progress, while a propagation
        /// is already running (re-entry from the writes), or when the grid, source row or header is
        /// missing.
        /// </summary>
        private void ApplyGridValueToSelectedRows(DataGrid? grid, object? source, string? header, object? value, bool incrementStrings)
        {
            if (_modifierSelectionInProgress || _isApplyingGridMultiEdit || grid == null || source == null || string.IsNullOrWhiteSpace(header)) return;

            var itemsToTarget = GetGridMultiEditTargets(grid, source);
            // The edited row is always among the targets; if it was not selected it is put at the
            // front. When it is then the only target, there is nothing to copy.
            if (!itemsToTarget.Contains(source))
                itemsToTarget.Insert(0, source);

            if (itemsToTarget.Count <= 1) return;

            // SORT BY DISPLAY ORDER: Ensures sequence follows the grid regardless of selection click order
            List<object> sortedTargets;
            try
            {
                var all = grid.Items.Cast<object>().ToList();
                // Rows are ordered by their index in grid.Items, so results follow the on-screen
                // order and not the click order. A row not found there gets index -1 and sorts
                // first; OrderBy is stable, so ties keep their earlier order.
                sortedTargets = itemsToTarget.OrderBy(i => all.IndexOf(i)).ToList();
            }
            catch { sortedTargets = itemsToTarget; }

            // startIndex is the edited row's place in display order. Only rows after it receive
            // incremented text.
            int startIndex = sortedTargets.IndexOf(source);
            if (startIndex < 0) startIndex = 0;

            // Set before any write and cleared in finally, so an exception cannot leave the
            // handlers blocked.
            _isApplyingGridMultiEdit = true;
            try
            {
                for (int i = 0; i < sortedTargets.Count; i++)
                {
                    var targetItem = sortedTargets[i];
                    // The source row already holds the value from its own edit.
                    if (targetItem == source) continue;

                    object? targetValue = value;
                    // Example: the sorted rows are r1, source, r3, r4, and the value is "A-09", so
                    // startIndex is 1. r1 (above the source) gets "A-09", r3 gets offset 1 and
                    // "A-10", and r4 gets offset 2 and "A-11".
                    if (incrementStrings && value is string s && i > startIndex)
                    {
                        targetValue = TryIncrementString(s, i - startIndex);
                    }
                    ApplyValueToItem(targetItem, header, targetValue);
                }
                
                try { grid.Items.Refresh(); } catch { }
            }
            finally
            {
                _isApplyingGridMultiEdit = false;
            }
        }

        /// <summary>
        /// Header comparison is exact and case-sensitive. Any other header, or a blank one, copies
        /// the value unchanged.
        /// </summary>
        private static bool ShouldIncrementMultiEditHeader(string? header)
        {
            if (string.IsNullOrWhiteSpace(header)) return false;

            return header switch
            {
                "Code" => true,
                "Name" => true,
                "Type" => true,
                "Sheet Name" => true,
                "Sheet No." => true,
                "View Name" => true,
                "Sheet Number" => true,
                "#" => true,
                "D" => true,
                _ => false
            };
        }

        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits propagate; a cancelled edit leaves the other rows alone.
            if (e.EditAction != DataGridEditAction.Commit || sender is not DataGrid grid) return;
            var item = e.Row?.Item; if (item == null) return;
            if (e.EditingElement is TextBox) return; // Let TextChanged handle immediate feedback for strings
            string? header = e.Column?.Header?.ToString();
            // The value comes from a CheckBox (a nullable bool), from a ComboBox (its
            // SelectedItem, falling back to SelectedValue), or from the first ComboBox found
            // inside a templated editor.
            object? value = null;
            if (e.EditingElement is TextBox tb) value = tb.Text;
            else if (e.EditingElement is CheckBox cb) value = cb.IsChecked;
            else if (e.EditingElement is ComboBox cmbT) value = cmbT.SelectedItem ?? cmbT.SelectedValue;
            else if (e.EditingElement is FrameworkElement root)
            {
                var cmb = FindVisualChild<ComboBox>(root);
                if (cmb != null) value = cmb.SelectedItem ?? cmb.SelectedValue;
            }
            // A null value continues only for the "Sel" and "Use" columns, where ApplyValueToItem
            // turns null into false. For other columns the handler returns without propagating.
            if (value == null && header != "Sel" && header != "Use")
            {
                if (e.EditingElement is TextBox tbox) value = tbox.Text ?? ""; else return;
            }
            ApplyGridValueToSelectedRows(grid, item, header, value, ShouldIncrementMultiEditHeader(header));
        }
        
        /// <summary>
        /// The regex takes the shortest prefix and the trailing run of digits, adds the offset and
        /// left-pads to the original digit width. "V009" with offset 2 gives "V011", while "V99"
        /// with offset 1 gives "V100", because padding never truncates. Text without trailing
        /// digits, or with a digit run too long for a long, comes back unchanged.
        /// </summary>
        private string TryIncrementString(string input, int offset)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var match = Regex.Match(input, @"^(.*?)(\d+)$");
            if (match.Success)
            {
                string prefix = match.Groups[1].Value;
                string numStr = match.Groups[2].Value;
                if (long.TryParse(numStr, out long num))
                {
                    return prefix + (num + offset).ToString().PadLeft(numStr.Length, '0');
                }
            }
            return input;
        }
        private void MultiEditComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isApplyingGridMultiEdit || sender is not ComboBox comboBox) return;

            // Reacts only while the user is working the box, with the drop-down open or keyboard
            // focus inside it. Selection changes that come from binding or template loading
            // therefore do not spread to other rows.
            var isActiveEdit = comboBox.IsDropDownOpen || comboBox.IsKeyboardFocusWithin;
            if (!isActiveEdit || e.AddedItems.Count == 0) return;

            var dataGrid = FindVisualParent<DataGrid>(comboBox);
            if (dataGrid == null) return;

            // The row comes from the combo's DataContext and falls back to the grid's current
            // item. The header comes from the enclosing cell's column and falls back to the
            // current column.
            var editedItem = comboBox.DataContext ?? dataGrid.CurrentItem;
            if (editedItem == null) return;
            var newValue = comboBox.SelectedItem ?? comboBox.SelectedValue;
            var header = FindVisualParent<DataGridCell>(comboBox)?.Column?.Header?.ToString() ?? dataGrid.CurrentColumn?.Header?.ToString();

            if (string.IsNullOrWhiteSpace(header)) return;
            
            // Critical: If we have an explicit SelectedValue (like Scale Int), trust it over SelectedItem wrapper
            if (header == "Scale" && comboBox.SelectedValue != null)
            {
                newValue = comboBox.SelectedValue;
            }
            
            // If newValue is still null, and it's not one of the safe optional headers, skip deferral
            if (newValue == null && header != "Phase Filter" && header != "View Title") return;
            
            // The write is deferred through the dispatcher, so it runs after the current selection
            // change has finished. Combo values are never incremented.
            Dispatcher.BeginInvoke(new Action(() => ApplyGridValueToSelectedRows(dataGrid, editedItem, header, newValue, false)));
        }

        /// <summary>
        /// Dispatches on the row's runtime type and then on the column header; unknown types and
        /// headers are ignored. Text columns store null as an empty string. Typed columns assign
        /// only when the value has one of the accepted types, so any other value leaves the
        /// property as it was.
        /// </summary>
        private void ApplyValueToItem(object? item, string? header, object? value)
        {
            switch (item)
            {
                case ViewSheetRule rule:
                    switch (header)
                    {
                        case "Use":
                            // Unboxing needs a bool here; null becomes false.
                            rule.Use = (bool)(value ?? false);
                            break;
                        case "D":
                            rule.Discipline = value?.ToString() ?? "";
                            break;
                        case "Type":
                            rule.SubDiscipline = value?.ToString() ?? "";
                            break;
                        case "#":
                            rule.RuleNumber = value?.ToString() ?? "";
                            break;
                        case "Name":
                        case "Sheet Name":
                            rule.ViewGroup = value?.ToString() ?? "";
                            break;
                        case "View Type":
                            if (value is ViewFamilyTypeInfo vft) rule.RevitViewType = vft;
                            else if (value is PlanViewType pvt) rule.PlanViewType = pvt;
                            break;
                        case "Levels":
                            if (value is LevelInfo linfo) rule.TargetLevel = linfo;
                            break;
                        case "View Template 2":
                            if (value is ViewTemplateInfo template2) rule.Template2 = template2;
                            break;
                        case "View Template 3":
                            if (value is ViewTemplateInfo template3) rule.Template3 = template3;
                            break;
                        case "Final Template":
                            if (value is ViewTemplateInfo finalTemplate) rule.ViewTemplate = finalTemplate;
                            break;
                        case "Title Block":
                            if (value is TitleBlockInfo tb) rule.TitleBlock = tb;
                            break;
                        case "Multiplier":
                            // Accepts an int or text that parses as one, and raises anything below
                            // 1 to 1: 0 and -3 both become 1, and "4" becomes 4.
                            if (value is int mult) rule.Multiplier = mult < 1 ? 1 : mult;
                            else if (value != null && int.TryParse(value.ToString(), out int multVal)) rule.Multiplier = multVal < 1 ? 1 : multVal;
                            break;
                        case "ScopeBox":
                            break;
                    }
                    break;
                case PreviewItem pi:
                    // General sheets take only the sheet number, sheet name and title block; their
                    // view-related columns are skipped.
                    bool isGen = pi.IsGeneralSheet;
                    switch (header)
                    {
                        case "Sheet No.":
                        case "Sheet Number": 
                            pi.SheetNumber = value?.ToString() ?? ""; 
                            break;
                        case "Sheet Name": 
                            pi.SheetName = value?.ToString() ?? ""; 
                            break;
                        case "View Name": 
                            if (isGen) break; // Silent skip
                            pi.ViewName = value?.ToString() ?? ""; 
                            break;
                        case "1st Template": 
                            if (isGen) break; // Silent skip
                            if (value is ViewTemplateInfo firstTemplate) pi.FirstTemplate = firstTemplate;
                            else if (value is long firstTemplateId) pi.FirstTemplateId = firstTemplateId;
                            break;
                        case "View Template 2": 
                            if (isGen) break; // Silent skip
                            if (value is ViewTemplateInfo template2) pi.Template2 = template2;
                            else if (value is long template2Id) pi.Template2Id = template2Id;
                            break;
                        case "View Template 3": 
                            if (isGen) break; // Silent skip
                            if (value is ViewTemplateInfo template3) pi.Template3 = template3;
                            else if (value is long template3Id) pi.Template3Id = template3Id;
                            break;
                        case "2nd Template":
                        case "View Template 4": 
                            if (isGen) break; // Silent skip
                            if (value is ViewTemplateInfo secondTemplate) pi.SecondTemplate = secondTemplate;
                            else if (value is long secondTemplateId) pi.SecondTemplateId = secondTemplateId;
                            break;
                        case "Final Template": 
                            if (isGen) break; // Silent skip
                            if (value is ViewTemplateInfo finalTemplate) pi.FinalTemplate = finalTemplate;
                            else if (value is long finalTemplateId) pi.FinalTemplateId = finalTemplateId;
                            break;
                        case "Title Block":
                            // A TitleBlockInfo is stored directly. A numeric id, given as a long
                            // or as text that parses as one, sets TitleBlockId and then calls
                            // ResolvePreviewItemTitleBlock with the item.
                            if (value is TitleBlockInfo tb)
                            {
                                pi.TitleBlock = tb;
                            }
                            else if (value is long titleBlockId)
                            {
                                pi.TitleBlockId = titleBlockId;
                                ResolvePreviewItemTitleBlock(pi);
                            }
                            else if (value != null && long.TryParse(value.ToString(), out long titleBlockVal))
                            {
                                pi.TitleBlockId = titleBlockVal;
                                ResolvePreviewItemTitleBlock(pi);
                            }
                            break;
                        case "Scope Box":
                            if (isGen) break; // Silent skip
                            // A ScopeBoxInfo sets the box together with its mode and name. A long
                            // id is looked up in AllScopeBoxInfos; if no entry matches, only
                            // ScopeBoxId changes.
                            if (value is ScopeBoxInfo sb)
                            {
                                pi.ScopeBox = sb;
                                pi.ScopeBoxMode = sb.Name;
                                pi.ScopeBoxName = sb.Name;
                            }
                            else if (value is long sbId)
                            {
                                pi.ScopeBoxId = sbId;
                                var sbInfo = AllScopeBoxInfos?.FirstOrDefault(x => x.Id == sbId);
                                if (sbInfo != null)
                                {
                                    pi.ScopeBox = sbInfo;
                                    pi.ScopeBoxMode = sbInfo.Name;
                                    pi.ScopeBoxName = sbInfo.Name;
                                }
                            }
                            break;
                        case "Scale":
                            if (isGen) break; // Silent skip
                            // Accepts a ScaleItem's Value, an int, or text that parses as an int.
                            // The combo handler passes the SelectedValue for this column when one
                            // is set.
                            if (value is ScaleItem si) pi.ViewScale = si.Value;
                            else if (value is int scaleOnly) pi.ViewScale = scaleOnly;
                            else if (value != null && int.TryParse(value.ToString(), out int scv)) pi.ViewScale = scv;
                            break;
                        case "View Title":
                            if (isGen) break; // Silent skip
                            pi.ViewTitleName = value?.ToString() ?? "";
                            break;
                    }
                    break;
                case SelectableLevel sl:
                    switch (header)
                    {
                        // The Selectable* rows write codes and names into their Info object rather
                        // than into the row itself.
                        case "Sel": sl.IsSelected = (bool)(value ?? false); break;
                        case "Code": sl.Info.LevelCode = value?.ToString() ?? ""; break;
                        case "Name": sl.Info.CustomName = value?.ToString() ?? ""; break;
                    }
                    break;
                case SelectablePhase sp:
                    switch (header)
                    {
                        case "Sel": sp.IsSelected = (bool)(value ?? false); break;
                        case "Code": sp.Info.PhaseCode = value?.ToString() ?? ""; break;
                        case "Name": sp.Info.CustomName = value?.ToString() ?? ""; break;
                        case "Phase Filter": sp.Info.PhaseFilter = value?.ToString() ?? ""; break;
                    }
                    break;
                case SelectableScopeBox ssb:
                    switch (header)
                    {
                        case "Sel": ssb.IsSelected = (bool)(value ?? false); break;
                        case "Code": ssb.Info.ScopeBoxCode = value?.ToString() ?? ""; break;
                        case "Name": ssb.Info.CustomName = value?.ToString() ?? ""; break;
                        case "Scale":
                            // The scope-box scale accepts only a ScaleItem or an int; text is
                            // ignored.
                            if (value is ScaleItem sx) ssb.Info.Scale = sx.Value;
                            else if (value is int scaleVal) ssb.Info.Scale = scaleVal;
                            break;
                        case "View Title":
                            ssb.Info.ViewTitle = value?.ToString() ?? "";
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, never the child
        /// itself. It returns null when the root is reached without a match.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            if (parent is T parentT) return parentT;
            return FindVisualParent<T>(parent);
        }

        /// <summary>
        /// Depth-first search that checks each child before that child's descendants and returns
        /// the first match. obj itself is not tested.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T c) return c;
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null) return childOfChild;
            }
            return null;
        }

        /// <summary>
        /// An id match wins. Otherwise, when the name is not blank, the first case-insensitive name
        /// match is returned, and failing that, null.
        /// </summary>
        private T? FindByIdOrName<T>(IEnumerable<T> items, long id, string name, Func<T, long> idSelector, Func<T, string?> nameSelector) where T : class
        {
            var found = items.FirstOrDefault(x => idSelector(x) == id);
            if (found != null) return found;
            if (!string.IsNullOrWhiteSpace(name))
                return items.FirstOrDefault(x => string.Equals(nameSelector(x), name, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        /// <summary>
        /// Flush TwoWay bindings on the bottom Naming ToolBox (sheet/view titleblock naming).
        /// </summary>
        private void CommitNamingToolBoxEdits()
        {
            // Each flush has its own try, so one failure does not stop the others. The
            // null-conditionals let missing controls or bindings pass silently.
            try { txtSheetNumber?.GetBindingExpression(TokenNamingEditor.TextProperty)?.UpdateSource(); } catch { }
            try { txtSheetName?.GetBindingExpression(TokenNamingEditor.TextProperty)?.UpdateSource(); } catch { }
            try { txtViewName?.GetBindingExpression(TokenNamingEditor.TextProperty)?.UpdateSource(); } catch { }
            try { txtTitleOnSheet?.GetBindingExpression(TokenNamingEditor.TextProperty)?.UpdateSource(); } catch { }
        }

        /// <summary>
        /// Commit everything the user may have typed into any profile-side control
        /// before generation, so the background worker sees the latest values.
        /// </summary>
        private void CommitAllProfileEdits()
        {
            // Text editors are flushed first, then grid edits, and SyncPreviewItemSelectedObjects
            // runs last so it sees the committed values.
            CommitNamingToolBoxEdits();

            // Any plain TextBox holding focus (e.g. another grid cell editor not yet
            // flushed, or a wide text field that was still editing).
            try
            {
                // Pushes the text of whichever TextBox currently has keyboard focus into its bound
                // source.
                if (Keyboard.FocusedElement is TextBox focusedTb)
                    focusedTb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            catch { }

            // Explicit grid commits for every editable grid.
            CommitDataGridEdits(dgPhases);
            // Each grid is committed in its own call, so an exception in one grid is swallowed
            // there and the remaining grids are still committed.
            CommitDataGridEdits(dgLevels);
            CommitDataGridEdits(dgScopeBoxes);
            CommitDataGridEdits(dgRulesPerLevel);
            CommitDataGridEdits(dgRulesPerProject);
            CommitDataGridEdits(dgGeneralRules);
            CommitDataGridEdits(dgPreview);

            SyncPreviewItemSelectedObjects();
        }

        private static void CommitDataGridEdits(DataGrid grid)
        {
            // A null grid is skipped, and any exception thrown while committing is swallowed.
            if (grid == null) return;
            try
            {
                // Order matters little; first cell-commit flushes the active editor,
                // the second pass flushes pending items-source row edits.
                grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            }
            catch { }
        }
    }
}
