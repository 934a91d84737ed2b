/*
 * Drives the editable preview grid of items to be created, and decides which parts of each item's
 * work may run. Edit handlers write a value into one item or copy it across the selected rows,
 * then call SchedulePreviewEditRefresh. That method queues a single
 * RefreshAfterPreviewManualEditSafe call at ContextIdle priority. The refresh rebinds objects from
 * their stored ids, revalidates, rewrites the pipe-separated status strings and rebuilds the tree.
 * The flags _isApplyingPreviewMultiEdit, _isRefreshingPreviewAfterEdit,
 * _isPreviewEditRefreshScheduled and _modifierSelectionInProgress are shared by these methods to
 * stop them from re-entering each other. The remaining helpers pick a fallback floor or ceiling
 * plan template from the logic rows, apply a global title block, and read error markers out of a
 * status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools.UI;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow
    {
        #region Global & Level Template Logic Helpers

        /// <summary>
        /// Returns a template id chosen in the floor or ceiling logic grid for the item's view
        /// kind, discipline, phase and level, or 0 when there are no rows. It prefers a cell that
        /// matches both phase and level, then the first cell that matches the phase. After that it
        /// takes the first cell of the right discipline, but only when the item has no level or its
        /// discipline is SITEPLAN.
        /// </summary>
        private long FindFirstTemplateFallback(PreviewItem item, bool isCeiling)
        {
            var rows = isCeiling ? CeilingPlanTemplateLogicRows : FloorPlanTemplateLogicRows;
            if (rows == null || rows.Count == 0) return 0;

            string kind = isCeiling ? "CeilingPlan" : "FloorPlan";
            // Project rules whose TemplateViewKind is FloorPlan are matched against SITEPLAN
            // cells; all other items use their own discipline code, then the rule's discipline,
            // then an empty string.
            string discipline = item.IsProjectRule && string.Equals(item.TemplateViewKind, "FloorPlan", StringComparison.OrdinalIgnoreCase) 
                ? "SITEPLAN" 
                : (item.DisciplineCode ?? item.Rule?.Discipline ?? "");
            
            string discNorm = NormalizeDisciplineCode(discipline);
            long phaseId = item.PhaseId;

            // The phase is looked up among level phases first, then project phases. Any demolition
            // phase is folded into the sentinel -200, and demo cells are folded the same way
            // below, so every demo item matches every demo cell whatever their real phase ids are.
            var itemPhase = LevelAvailablePhases.FirstOrDefault(p => p.Info != null && p.Info.Id == phaseId)?.Info 
                         ?? ProjectAvailablePhases.FirstOrDefault(p => p.Info != null && p.Info.Id == phaseId)?.Info;
            if (itemPhase != null && IsDemoPhase(itemPhase))
            {
                phaseId = -200;
            }

            // A level id of 0 means no level constraint, which makes levelOk true for every cell.
            long levelId = item.LevelId > 0 ? item.LevelId : (item.Level?.Id ?? 0);

            // Exact match first, then phase match, then any match with discipline
            long phaseMatch = 0;
            // Only the first hit is kept for phaseMatch and anyMatch, so the order of rows and
            // cells decides ties.
            long anyMatch = 0;
            foreach (var row in rows)
            {
                if (row?.Cells == null) continue;
                foreach (var cell in row.Cells)
                {
                    if (cell == null || cell.SelectedTemplateId <= 0) continue;
                    if (!string.Equals(cell.ViewKind, kind, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(NormalizeDisciplineCode(cell.DisciplineCode), discNorm, StringComparison.OrdinalIgnoreCase)) continue;

                    bool phaseOk = (cell.IsDemoPhase ? -200L : cell.PhaseId) == phaseId;
                    bool levelOk = levelId <= 0 || cell.LevelId == levelId;

                    // Example: for an item in phase 5 on level 3, cell A (phase 5, level 9) is
                    // stored as both phaseMatch and anyMatch, and a later cell B (phase 5, level
                    // 3) is returned at once.
                    if (phaseOk && levelOk) return cell.SelectedTemplateId;
                    if (phaseOk && phaseMatch == 0) phaseMatch = cell.SelectedTemplateId;
                    if (anyMatch == 0) anyMatch = cell.SelectedTemplateId;
                }
            }
            if (phaseMatch > 0) return phaseMatch;
            
            // Example: an ARCH item on level 3 whose only matching cells are in another phase gets
            // 0, while a SITEPLAN item, or one with no level, gets the first discipline match.
            return (levelId <= 0 || string.Equals(discNorm, "SITEPLAN", StringComparison.OrdinalIgnoreCase)) ? anyMatch : 0;
        }

        /// <summary>
        /// Does nothing unless the global apply option is on and the global title block has a
        /// positive id. When both hold, every non-null item is overwritten with that title block,
        /// and both wordings of the missing title block message are stripped from its status,
        /// because RemoveStatusMessage only drops whole segments that match exactly.
        /// </summary>
        private void ApplyGlobalTitleBlockLogic(List<PreviewItem> items)
        {
            if (!IsGlobalTitleBlockApplyEnabled || items == null) return;
            var titleBlock = GlobalTitleBlock;
            if (titleBlock == null || titleBlock.Id <= 0) return;

            foreach (var item in items)
            {
                if (item == null) continue;
                item.TitleBlock = titleBlock;
                item.TitleBlockName = titleBlock.Name;
                item.Status = RemoveStatusMessage(item.Status, "Error: Missing Title Block");
                item.Status = RemoveStatusMessage(item.Status, "Missing Title Block");
            }
        }

        #endregion

        #region Preview Normalization & Helpers

        /// <summary>
        /// Splits the status on '|', trims each segment, and drops segments equal to the message
        /// (ignoring case), blank segments and any segment containing "{{". The rest is joined back
        /// with " | ". Example: "Error: Missing Title Block | Warning: X" with message "Missing
        /// Title Block" keeps both segments, since matching is on the whole segment. A status that
        /// ends up with no segments becomes "Ready", but an input that is null or whitespace is
        /// returned unchanged.
        /// </summary>
        private string RemoveStatusMessage(string current, string message)
        {
            if (string.IsNullOrWhiteSpace(current)) return current;
            var parts = current.Split(new[] { '|' }, StringSplitOptions.None)
                .Select(p => p.Trim())
                .Where(p => !p.Equals(message, StringComparison.OrdinalIgnoreCase))
                .Where(p => !p.Contains("{{"))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();
            return parts.Count > 0 ? string.Join(" | ", parts) : "Ready";
        }

        /// <summary>
        /// Sets "Ready" on any status that does not start with "Duplicate" and does not contain
        /// "Error", "Warning" or "Created" anywhere, matched as substrings and ignoring case. A
        /// null status therefore also becomes "Ready". The list itself must not be null.
        /// </summary>
        private void NormalizePreviewStatuses(List<PreviewItem> items)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                string s = item.Status ?? "";
                bool hasError = s.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0;
                bool hasWarning = s.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0;
                bool wasCreated = s.IndexOf("Created", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!s.StartsWith("Duplicate", StringComparison.OrdinalIgnoreCase) &&
                    !hasError && !hasWarning && !wasCreated)
                {
                    item.Status = "Ready";
                }
            }
        }

        /// <summary>
        /// Uses the same test as SplitBlockingWork: "Error:" anywhere in the status, or a status
        /// that starts with "Error".
        /// </summary>
        private bool HasBlockingError(PreviewItem item)
        {
            if (item == null) return false;
            string s = item.Status ?? "";
            return s.IndexOf("Error:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   s.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Can only clear tryView and trySheet, never set them, so the values passed in act as the
        /// starting permissions. Without an error nothing changes. Hard view markers together with
        /// sheet markers clear both flags; view markers alone clear view; sheet markers alone clear
        /// sheet. Anything else clears both. Example: "Error: Empty View Name | Error: Title Block"
        /// has a soft view marker and a sheet marker, so it skips all three branches and ends up
        /// clearing both flags.
        /// </summary>
        private static void SplitBlockingWork(string status, ref bool tryView, ref bool trySheet)
        {
            string s = status ?? "";
            bool hasGenericError = s.IndexOf("Error:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   s.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
            if (!hasGenericError)
            {
                return;
            }

            bool hasViewBlocker = HasViewBlockingMarker(s);
            bool hasHardViewBlocker = HasHardViewBlockingMarker(s);
            bool hasSheetBlocker = HasSheetBlockingMarker(s);

            // If both fail, block everything
            if (hasHardViewBlocker && hasSheetBlocker)
            {
                tryView = false;
                trySheet = false;
                return;
            }

            // Explicit view blockers only block view
            if (hasViewBlocker && !hasSheetBlocker)
            {
                tryView = false;
                return;
            }

            // Explicit sheet blockers only block sheet
            if (hasSheetBlocker && !hasViewBlocker)
            {
                trySheet = false;
                return;
            }

            // Generic error or both: block both
            tryView = false;
            trySheet = false;
        }

        /// <summary>
        /// Counts every hard marker as a view marker, plus "Empty View Name", which is the only
        /// soft one.
        /// </summary>
        private static bool HasViewBlockingMarker(string text)
        {
            return HasHardViewBlockingMarker(text) ||
                   (text.IndexOf("Empty View Name", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// All markers here are case-insensitive substring matches, so they also fire when the
        /// phrase appears inside a longer message.
        /// </summary>
        private static bool HasHardViewBlockingMarker(string text)
        {
            return (text.IndexOf("Level required", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Missing View Type", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Elevation requires", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("cannot be created in bulk", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Creation failed", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Parent view not found", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Dependent view creation", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// "Title Block" matches any status segment that mentions a title block, for example
        /// "Missing Title Block".
        /// </summary>
        private static bool HasSheetBlockingMarker(string text)
        {
            return (text.IndexOf("Empty Sheet", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Title Block", StringComparison.OrdinalIgnoreCase) >= 0) ||
                   (text.IndexOf("Sheet creation failed", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Rebinds each item's object properties from its stored ids: the title block through
        /// ResolvePreviewItemTitleBlock, five template slots from AvailableViewTemplates, and the
        /// scope box from AllScopeBoxInfos. When an id is not found, the previously bound object
        /// stays in place. PreviewItems must not be null.
        /// </summary>
        private void SyncPreviewItemSelectedObjects()
        {
            foreach (var item in PreviewItems)
            {
                if (item == null) continue;
                ResolvePreviewItemTitleBlock(item);
                if (item.FirstTemplateId > 0) { var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == item.FirstTemplateId); if (t != null) item.FirstTemplate = t; }
                if (item.Template2Id > 0) { var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == item.Template2Id); if (t != null) item.Template2 = t; }
                if (item.Template3Id > 0) { var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == item.Template3Id); if (t != null) item.Template3 = t; }
                if (item.SecondTemplateId > 0) { var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == item.SecondTemplateId); if (t != null) item.SecondTemplate = t; }
                if (item.FinalTemplateId > 0) { var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == item.FinalTemplateId); if (t != null) item.FinalTemplate = t; }
                // Negative scope box ids are looked up as well. A found entry whose id is not
                // above zero is labelled "Independent View" instead of by its name.
                if (item.ScopeBoxId != 0)
                {
                    var sb = AllScopeBoxInfos.FirstOrDefault(x => x.Id == item.ScopeBoxId);
                    if (sb != null)
                    {
                        item.ScopeBox = sb;
                        bool isReal = sb.Id > 0;
                        item.ScopeBoxMode = isReal ? sb.Name : "Independent View";
                        item.ScopeBoxName = isReal ? sb.Name : "Independent View";
                        // Scale is filled only when unset: the scope box scale wins, otherwise
                        // 100.
                        if (item.ViewScale <= 0) item.ViewScale = sb.Scale > 0 ? sb.Scale : 100;
                        // The view title is taken from the scope box only when it is empty, so a
                        // title the user typed is kept.
                        if (string.IsNullOrWhiteSpace(item.ViewTitleName)) item.ViewTitleName = sb.ViewTitle ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Collapses edits into at most one pending refresh, and skips while a modifier selection
        /// or a refresh is in progress. When it runs at ContextIdle and the grid still has focus,
        /// it commits the edit in a second idle pass and refreshes in a third, but only if focus
        /// has left the grid by then. If focus stays in the grid, no refresh happens until the next
        /// edit schedules one.
        /// </summary>
        private void SchedulePreviewEditRefresh()
        {
            if (_modifierSelectionInProgress || _isRefreshingPreviewAfterEdit || _isPreviewEditRefreshScheduled) return;

            _isPreviewEditRefreshScheduled = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before any work so that edits made during the nested passes
                // can queue a new refresh.
                _isPreviewEditRefreshScheduled = false;

                if (IsPreviewGridEditing())
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TryCommitPreviewGridEdit();
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!IsPreviewGridEditing())
                            {
                                RefreshAfterPreviewManualEditSafe();
                            }
                        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                else
                {
                    RefreshAfterPreviewManualEditSafe();
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Commits the cell before the row, and swallows exceptions so the refresh that follows
        /// still runs.
        /// </summary>
        private void TryCommitPreviewGridEdit()
        {
            try
            {
                dgPreview.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                dgPreview.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            }
            catch { }
        }

        /// <summary>
        /// Steps are ordered: objects are synced first so that title block presence is known before
        /// its errors are cleared. Validation then runs on clean statuses, normalization resets
        /// whatever carries no error, warning, created or duplicate marker, and the tree, selection
        /// and create button are rebuilt from the result. While the flag is set, scheduling and the
        /// selection handlers return early. It is cleared in finally even when a step throws.
        /// </summary>
        private void RefreshAfterPreviewManualEditSafe()
        {
            if (_isRefreshingPreviewAfterEdit) return;

            try
            {
                _isRefreshingPreviewAfterEdit = true;
                TryCommitPreviewGridEdit();
                SyncPreviewItemSelectedObjects();
                foreach (var item in PreviewItems)
                {
                    // An item that has either a title block object or a positive id loses both
                    // missing title block messages before validation runs.
                    if (item.TitleBlock != null || item.TitleBlockId > 0)
                    {
                        item.Status = RemoveStatusMessage(item.Status, "Error: Missing Title Block");
                        item.Status = RemoveStatusMessage(item.Status, "Missing Title Block");
                    }
                }
                _duplicateService.ValidatePreviewItems(PreviewItems.ToList(), _doc, _dataService);
                NormalizePreviewStatuses(PreviewItems.ToList());
                BuildPreviewTree(PreviewItems);
                ApplyPreviewTreeSelectionToItems();
                UpdateCreateButtonStateFromPreview();

                // Refreshing the collection view is deferred to ApplicationIdle and skipped while
                // the grid has focus; any exception from it is ignored.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsPreviewGridEditing())
                    {
                        try { PreviewItemsView?.Refresh(); } catch { }
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            finally
            {
                _isRefreshingPreviewAfterEdit = false;
            }
        }

        /// <summary>
        /// Walks the visual parents starting from the focused element and returns true when it, or
        /// any ancestor, is a TextBox whose DataContext is a PreviewItem. A focused element that is
        /// not a DependencyObject gives false.
        /// </summary>
        private bool IsKeyboardFocusInsidePreviewTextBox()
        {
            var focused = System.Windows.Input.Keyboard.FocusedElement;
            var current = focused as DependencyObject;
            while (current != null)
            {
                if (current is System.Windows.Controls.TextBox tb && tb.DataContext is PreviewItem) return true;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Treats any keyboard focus inside the grid as editing, whether or not a cell is actually
        /// in edit mode. A missing grid or a failure gives false.
        /// </summary>
        private bool IsPreviewGridEditing()
        {
            try { return dgPreview != null && dgPreview.IsKeyboardFocusWithin; }
            catch { return false; }
        }

        /// <summary>
        /// Selection changes raised while a multi-edit is being applied leave the cached selection
        /// unchanged.
        /// </summary>
        private void DgPreview_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isApplyingPreviewMultiEdit || dgPreview == null) return;
            _previewMultiSelectCache = GetSelectedPreviewItemsFromGrid();
        }

        /// <summary>
        /// Propagates only committed edits on PreviewItem rows made outside a multi-edit. Only a
        /// ComboBox editor yields a value here; a TextBox editor leaves it null, so nothing is
        /// copied across rows in that case. A refresh is scheduled even when the edit was
        /// cancelled.
        /// </summary>
        private void DgPreview_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == System.Windows.Controls.DataGridEditAction.Commit && e.Row?.Item is PreviewItem item && !_isApplyingPreviewMultiEdit)
            {
                string header = e.Column?.Header?.ToString();
                object value = null;
                if (e.EditingElement is System.Windows.Controls.TextBox tb) value = null;
                else if (e.EditingElement is System.Windows.Controls.ComboBox cb) value = cb.SelectedItem ?? cb.SelectedValue;

                if (!string.IsNullOrWhiteSpace(header) && value != null)
                {
                    bool incrementStrings = header == "Sheet No." || header == "Sheet Number" || header == "View Name" || header == "Sheet Name";
                    ApplyPreviewValueToSelectedRows(item, header, value, incrementStrings);
                }
            }
            SchedulePreviewEditRefresh();
        }

        private void DgPreview_CurrentCellChanged(object sender, EventArgs e)
        {
        }

        private void PreviewTextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            CommitPreviewTextBoxAndRefresh(sender);
        }

        /// <summary>
        /// Return commits like losing focus does, then clears focus, and is marked handled so it
        /// goes no further.
        /// </summary>
        private void PreviewTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                CommitPreviewTextBoxAndRefresh(sender);
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pushes the TextBox binding to its source, then writes the text to this one item under
        /// its column header. It does not copy the value to other selected rows. It then schedules
        /// a refresh, and it is skipped during a refresh or a multi-edit.
        /// </summary>
        private void CommitPreviewTextBoxAndRefresh(object sender)
        {
            if (_isRefreshingPreviewAfterEdit || _isApplyingPreviewMultiEdit) return;

            if (!(sender is System.Windows.Controls.TextBox tb) ||
                !(tb.DataContext is PreviewItem item))
                return;

            try
            {
                tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
            }
            catch { }

            string header = GetDataGridColumnHeader(tb);
            if (!string.IsNullOrWhiteSpace(header))
            {
                string value = tb.Text ?? "";
                ApplyValueToItem(item, header, value);
            }

            SchedulePreviewEditRefresh();
        }

        /// <summary>
        /// Reacts only when the drop-down is open or the combo has keyboard focus, and something
        /// was added. The value is read back from the item by column header rather than from the
        /// combo, and it is copied to the other selected rows without incrementing.
        /// </summary>
        private void PreviewGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isApplyingPreviewMultiEdit || _isRefreshingPreviewAfterEdit || !IsLoaded) return;

            if (!(sender is System.Windows.Controls.ComboBox cb) ||
                !(cb.DataContext is PreviewItem item))
                return;

            // Only user interaction, not grid initialization/refocus
            if (!cb.IsDropDownOpen && !cb.IsKeyboardFocusWithin) return;
            if (e.AddedItems.Count == 0) return;

            string header = GetDataGridColumnHeader(cb);
            if (!string.IsNullOrWhiteSpace(header))
            {
                object value = GetPreviewColumnValue(item, header);
                ApplyPreviewValueToSelectedRows(item, header, value, incrementStrings: false);
            }

            SchedulePreviewEditRefresh();
        }

        private void PreviewTitleBlockComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isApplyingPreviewMultiEdit || _isRefreshingPreviewAfterEdit || !IsLoaded) return;

            if (!(sender is System.Windows.Controls.ComboBox cb) ||
                !(cb.DataContext is PreviewItem item))
                return;

            // Only long or int values update the id; a SelectedValue of any other type leaves the
            // stored id as it was.
            if (cb.SelectedValue is long selectedId)
                item.TitleBlockId = selectedId;
            else if (cb.SelectedValue is int selectedIntId)
                item.TitleBlockId = selectedIntId;

            // The id is resolved even for selections not made by the user, so the object and name
            // follow the id. Because the id has just changed, a held object with a different id
            // fails the first check in the resolver and is replaced by the lookup.
            ResolvePreviewItemTitleBlock(item);

            // Only user interaction, not grid initialization/refocus
            if (!cb.IsDropDownOpen && !cb.IsKeyboardFocusWithin) return;
            if (e.AddedItems.Count == 0) return;

            ApplyPreviewValueToSelectedRows(item, "Title Block", item.TitleBlock ?? (object)item.TitleBlockId, incrementStrings: false);
            SchedulePreviewEditRefresh();
        }

        /// <summary>
        /// Removes duplicates with a HashSet and keeps the order in which the grid reports its
        /// selected items; a missing grid gives an empty list.
        /// </summary>
        private System.Collections.Generic.List<PreviewItem> GetSelectedPreviewItemsFromGrid()
        {
            var result = new System.Collections.Generic.List<PreviewItem>();
            var seen = new System.Collections.Generic.HashSet<PreviewItem>();
            if (dgPreview == null) return result;

            foreach (var selected in dgPreview.SelectedItems)
            {
                if (selected is PreviewItem item && seen.Add(item))
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// The source argument is not used; the targets are always the grid's current selection.
        /// </summary>
        private System.Collections.Generic.List<PreviewItem> GetPreviewMultiEditTargets(PreviewItem source)
        {
            return GetSelectedPreviewItemsFromGrid();
        }

        /// <summary>
        /// Copies one column value from the source to every other selected row. The source is added
        /// first if it is not selected, and with fewer than two targets nothing happens. Targets
        /// are ordered by their position in the grid; if that fails, selection order is kept. The
        /// source itself is skipped. With incrementStrings, rows after the source get
        /// TryIncrementString(s, distance), and rows before it get the plain value. Example:
        /// selected rows 0 to 3 with the source at row 1 give row 0 the plain value, row 2 step 1
        /// and row 3 step 2.
        /// </summary>
        private void ApplyPreviewValueToSelectedRows(PreviewItem source, string header, object value, bool incrementStrings)
        {
            if (_modifierSelectionInProgress || _isApplyingPreviewMultiEdit || source == null || string.IsNullOrWhiteSpace(header)) return;

            var targets = GetPreviewMultiEditTargets(source);
            if (!targets.Contains(source)) targets.Insert(0, source);
            if (targets.Count <= 1) return;

            try
            {
                var all = dgPreview.Items.Cast<object>().ToList();
                targets = targets.OrderBy(p => all.IndexOf(p)).ToList();
            }
            catch { }

            int sourceIndex = targets.IndexOf(source);
            if (sourceIndex < 0) sourceIndex = 0;

            _isApplyingPreviewMultiEdit = true;
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    var item = targets[i];
                    if (ReferenceEquals(item, source)) continue;

                    object newValue = value;
                    if (incrementStrings && value is string s && i > sourceIndex)
                        newValue = TryIncrementString(s, i - sourceIndex);

                    ApplyValueToItem(item, header, newValue);
                }

                // Ids written to the targets are turned back into objects before the flag is
                // cleared in finally.
                SyncPreviewItemSelectedObjects();
            }
            finally
            {
                _isApplyingPreviewMultiEdit = false;
            }
        }

        /// <summary>
        /// Uses the header of the nearest DataGridCell above the element, and falls back to the
        /// grid's current column when none is found.
        /// </summary>
        private string GetDataGridColumnHeader(DependencyObject element)
        {
            var cell = this.FindVisualParent<System.Windows.Controls.DataGridCell>(element);
            if (cell?.Column?.Header != null) return cell.Column.Header.ToString();
            return dgPreview?.CurrentColumn?.Header?.ToString();
        }

        /// <summary>
        /// Maps a column header to the item's current value. Object columns return the bound object
        /// or, when it is null, its id boxed as object. "Sheet No." and "Sheet Number" share a
        /// case, as do "2nd Template" and "View Template 4". An unknown header returns null.
        /// </summary>
        private static object GetPreviewColumnValue(PreviewItem source, string header)
        {
            switch (header)
            {
                case "Sheet No.":
                case "Sheet Number":
                    return source.SheetNumber;
                case "Sheet Name":
                    return source.SheetName;
                case "View Name":
                    return source.ViewName;
                case "Title Block":
                    return source.TitleBlock ?? (object)source.TitleBlockId;
                case "Scope Box":
                    return source.ScopeBox ?? (object)source.ScopeBoxId;
                case "Scale":
                    return source.ViewScale;
                case "View Title":
                    return source.ViewTitleName ?? "";
                case "1st Template":
                    return source.FirstTemplate ?? (object)source.FirstTemplateId;
                case "View Template 2":
                    return source.Template2 ?? (object)source.Template2Id;
                case "View Template 3":
                    return source.Template3 ?? (object)source.Template3Id;
                case "2nd Template":
                case "View Template 4":
                    return source.SecondTemplate ?? (object)source.SecondTemplateId;
                case "Final Template":
                    return source.FinalTemplate ?? (object)source.FinalTemplateId;
                default:
                    return null;
            }
        }

        private void ResolvePreviewItemTitleBlock(PreviewItem item)
        {
            if (item == null) return;

            // Order: an explicit TitleBlock object wins while it holds the stored id, then the
            // rule's title block (only when no id is set), then a lookup by id. An id that is not
            // in the list leaves the item unchanged.
            if (item.TitleBlock != null && item.TitleBlock.Id > 0 && item.TitleBlock.Id == item.TitleBlockId)
            {
                item.TitleBlockId = item.TitleBlock.Id;
                item.TitleBlockName = item.TitleBlock.Name ?? item.TitleBlockName;
                return;
            }

            // The rule's title block is used only when the item has no id, so an id the user chose
            // always outranks the rule.
            if (item.TitleBlockId <= 0 && item.Rule?.TitleBlock != null && item.Rule.TitleBlock.Id > 0)
            {
                item.TitleBlock = item.Rule.TitleBlock;
                item.TitleBlockId = item.Rule.TitleBlock.Id;
                item.TitleBlockName = item.Rule.TitleBlock.Name ?? "";
                return;
            }

            if (item.TitleBlockId <= 0) return;

            // Example: an item holding an object with id 12 and a stored id of 15 skips the first
            // two branches and looks up 15. If 15 is missing from the list, the object with id 12
            // stays in place next to id 15.
            var tb = AvailableTitleBlocks.FirstOrDefault(t => t.Id == item.TitleBlockId);
            if (tb != null)
            {
                item.TitleBlock = tb;
                item.TitleBlockName = tb.Name;
            }
        }

        #endregion
    }
}
