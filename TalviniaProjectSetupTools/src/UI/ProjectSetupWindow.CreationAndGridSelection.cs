using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.UI;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        private void ExecuteCreation(bool doViews, bool doSheets)
        {
            // Commit any active cell/combo edits so in-progress text/selection values
            // (ScopeBox drop-downs especially) are pushed back to PreviewItem before we
            // start creating.
            dgPreview.CommitEdit(DataGridEditingUnit.Cell, true);
            dgPreview.CommitEdit(DataGridEditingUnit.Row, true);
            ApplyPreviewTreeSelectionToItems();
            // If nothing is in the preview, it is rebuilt from the tree selection so Create still
            // works.
            if (!PreviewItems.Any())
            {
                RefreshPreviewFromCurrentTreeState(false);
            }

            var summary = new CreationResult();
            var viewService = new ViewCreationService();
            var sheetService = new SheetCreationService();
            var placementService = new ViewPlacementService();
            var pendingDetailGroups = new List<PendingDetailGroupPlacement>();

            // Both session sets ignore case. Names or numbers that differ only in case count as
            // already used in this run.
            var sessionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sessionSheetNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var primarySheetIdBySheetNumber = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);

            string transactionName = (doViews && doSheets) ? "Talvinia: Batch Create Views/Sheets"
                : (doViews ? "Talvinia: Batch Create Views Only" : "Talvinia: Batch Create Sheets Only");

            // Commit any in-progress inline editor (Name / Title / Order TextBox,
            // ScopeBox or Split ComboBox, Rule ComboBox) into its binding source BEFORE we
            // snapshot PreviewItems. Modifier-clicking a checkbox moves focus, which starts
            // editing the cell for the newly-focused row; if the user hits Create before that
            // text box's LostFocus fires, PreviewItem.ViewName / Name / Rule / ScopeBox still
            // hold the OLD in-progress value and the generated Revit element names drop the
            // typed edit.
            try
            {
                dgPreview.CommitEdit(DataGridEditingUnit.Cell, true);
                dgPreview.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }

            // Pre-resolve SelectedObject proxies for any item still holding a stale ID.
            SyncPreviewItemSelectedObjects();
            // TreeView/Scope/Status bindings write straight to PreviewItem — apply that state now
            // in case items still hold stale checkbox fields.
            ApplyPreviewTreeSelectionToItems();

            _duplicateService.ValidatePreviewItems(
                PreviewItems.ToList(),
                _doc,
                _dataService);

            // Validation pass may have set Status="Error: <rule's missing View Type>" — that's
            // a configuration error, not a blocking duplicate, and would otherwise short-circuit
            // creation below. Normalize the dependent-view message to a warning so rows that
            // only need their sheet (or only need their view) still proceed.
            NormalizePreviewStatuses(PreviewItems.ToList());

            var plannedPrimarySheets = new HashSet<string>(
                PreviewItems
                    .Where(i => i != null && !string.IsNullOrWhiteSpace(i.SheetNumber))
                    .Select(i => i.SheetNumber.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Warm the creation-time caches once per run so lookups during creation
            // operate on pre-filtered data instead of re-enumerating the whole project
            // per preview item.
            viewService.WarmCaches(_doc);
            sheetService.WarmCaches(_doc);
            placementService.WarmCaches(_doc);

            // The wait cursor and the disabled button are restored in the finally block, even when
            // creation throws.
            Mouse.OverrideCursor = Cursors.Wait;
            if (btnCreate != null) btnCreate.IsEnabled = false;
            var tg = new TransactionGroup(_doc, transactionName);
            Transaction trans = null;
            try
            {
                tg.Start();
                trans = new Transaction(_doc, transactionName);
                trans.Start();
                bool anyWrite = false;

                int processedIndex = 0;
                int totalPreview = PreviewItems.Count;

                // Maps each trimmed sheet number to the first non-blank sheet name among the rows
                // that share it. For example, rows "A101"/"" and "a101"/"Plan" both map to "Plan",
                // because the comparison ignores case.
                var primaryNameBySheetNumber = PreviewItems
                    .Where(i => !string.IsNullOrWhiteSpace(i.SheetNumber))
                    .GroupBy(i => i.SheetNumber.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(i => (i.SheetName ?? "").Trim()).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                        StringComparer.OrdinalIgnoreCase);

                foreach (var item in PreviewItems)
                {
                    processedIndex++;
                    bool sheetWork = doSheets && item.ShouldCreateSheet;
                    bool viewWork = doViews && item.ShouldCreateView;

                    // SplitBlockingWork may clear only one of viewWork and sheetWork. The row
                    // proceeds when either of them survives.
                    if (HasBlockingError(item))
                    {
                        // Split the blocking message: a view-SPECIFIC validation error
                        // (e.g. missing rule ViewType on this item) should not prevent the
                        // sheet from being created if sheetWork is still independently valid.
                        // Any other error (duplicate name, missing template, etc.) keeps the
                        // old behavior of skipping both operations.
                        SplitBlockingWork(item.Status, ref viewWork, ref sheetWork);
                        if (!sheetWork && !viewWork)
                        {
                            item.Status = AppendStatus(item.Status, "Skipped due to error");
                            // Progress is pumped only every eighth row to limit UI repaint cost
                            // during long runs.
                            if (processedIndex % 8 == 0) PumpCreateProgress(processedIndex, totalPreview);
                            continue;
                        }
                    }

                    if (!sheetWork && !viewWork)
                    {
                        if (processedIndex % 8 == 0) PumpCreateProgress(processedIndex, totalPreview);
                        continue;
                    }

                    var sheetNumber = item.SheetNumber?.Trim() ?? "";
                    // Every row that shares a sheet number gets the same name, so the sheet it is
                    // placed on is not renamed by whichever row comes later.
                    if (primaryNameBySheetNumber.TryGetValue(sheetNumber, out var primaryName) &&
                        !string.IsNullOrWhiteSpace(primaryName))
                    {
                        item.SheetName = primaryName;
                    }

                    View createdView = null;
                    ViewSheet createdSheet = null;
                    ViewSheet sheetToRegister = null;
                    bool createdViaDependentLayer = false;

                    try
                    {
                        trans = EnsureCreateTransaction(trans, transactionName);

                        if (viewWork && item.Rule != null && item.Rule.CreateView && !item.IsGeneralSheet)
                        {
                            int groupIndex = GetDependentGroupRowForScopeBox(item.ScopeBox?.Id ?? 0);
                            if (groupIndex >= 0 && IsDependentViewEnabled)
                            {
                                // One parent view per scope-box group, level, phase and rule
                                // instance. Every row with the same four values becomes a
                                // dependent of that one parent.
                                string depKey = $"DepGroup_{groupIndex}_{item.Level?.Id}_{item.PhaseId}_{item.Rule.RuleInstanceId}";
                                ElementId parentId;
                                if (!viewService.ParentViewCache.ContainsKey(depKey))
                                {
                                    long parentScopeBoxId = GetParentScopeBoxIdForGroup(groupIndex);
                                    var parentView = viewService.CreateParentView(
                                        _doc, item, parentScopeBoxId,
                                        DuplicateResolutionMode.CreateWithSuffix,
                                        sessionNames, depKey);
                                    if (parentView != null)
                                    {
                                        summary.ParentViewsCreated++;
                                        summary.ViewsCreated++;
                                        sessionNames.Add(parentView.Name);
                                        anyWrite = true;
                                    }
                                }
                                // This is checked again after the create attempt. If no parent is
                                // cached under depKey, the row gets no dependent view and
                                // createdView stays null.
                                if (viewService.ParentViewCache.TryGetValue(depKey, out parentId))
                                {
                                    createdView = viewService.CreateDependentView(
                                        _doc, item, parentId, sessionNames);
                                    if (createdView != null)
                                    {
                                        summary.DependentViewsCreated++;
                                        sessionNames.Add(createdView.Name);
                                        anyWrite = true;
                                        createdViaDependentLayer = true;
                                    }
                                }
                            }
                            else
                            {
                                createdView = viewService.CreateView(
                                    _doc, item,
                                    DuplicateResolutionMode.CreateWithSuffix, sessionNames);
                                // Non-dependent layout: register any split views per ScopeBox group so the matchline
                                // logic below can link them up just like in the dependent path.
                                if (createdView != null && groupIndex >= 0 && !IsDependentViewEnabled)
                                {
                                    string splitKey = $"SplitGroup_{groupIndex}_{item.Level?.Id}_{item.PhaseId}_{item.Rule.RuleInstanceId}";
                                    viewService.RegisterSplitGroupView(splitKey, createdView);
                                }
                            }
                        }

                        if (sheetWork && item.Rule != null && item.Rule.CreateSheet)
                        {
                            ElementId primarySheetId;
                            // primarySheetIdBySheetNumber is keyed by the trimmed sheet number. A
                            // later row with the same number places onto the sheet an earlier row
                            // already created instead of creating a second one.
                            if (!string.IsNullOrEmpty(sheetNumber) && primarySheetIdBySheetNumber.TryGetValue(sheetNumber, out primarySheetId))
                            {
                                createdSheet = _doc.GetElement(primarySheetId) as ViewSheet;
                            }

                            // A cached sheet that was deleted, for example by an earlier row's
                            // error cleanup, is no longer valid, so a new sheet is created
                            // instead.
                            if (createdSheet == null || !createdSheet.IsValidObject)
                            {
                                // plannedPrimarySheets lists every number the preview intends to
                                // use. Next-available numbering can then avoid numbers that later
                                // rows still need.
                                createdSheet = sheetService.CreateSheet(
                                    _doc, item,
                                    DuplicateResolutionMode.GetNextAvailableNumber, sessionSheetNumbers,
                                    plannedPrimarySheets);
                                sheetToRegister = createdSheet;
                            }

                            if (createdSheet != null && createdSheet.IsValidObject)
                            {
                                string resolvedSheetNumber = createdSheet.SheetNumber ?? "";
                                // GetNextAvailableNumber can hand out a different number than
                                // requested. Writing it back keeps the row, the status and the
                                // error text in line with the sheet that really exists.
                                if (!string.IsNullOrEmpty(resolvedSheetNumber) &&
                                    !string.Equals(item.SheetNumber, resolvedSheetNumber, StringComparison.OrdinalIgnoreCase))
                                {
                                    item.SheetNumber = resolvedSheetNumber;
                                }
                            }
                        }

                        // General-sheet rows always continue after this block. They never reach
                        // view counting, and without a valid sheet they get no status change.
                        if (item.IsGeneralSheet)
                        {
                            // General sheet: place the view/schedule on the sheet without
                            // creating a view for this row.
                            if (sheetWork && createdSheet != null && createdSheet.IsValidObject)
                            {
                                var pr = placementService.PlaceViewOnSheet(
                                    _doc, null, createdSheet, item, _uidoc);
                                RegisterCreatedSheet(primarySheetIdBySheetNumber, sessionSheetNumbers, summary,
                                    sheetNumber, createdSheet);
                                if (pr.PendingDetailGroups != null && pr.PendingDetailGroups.Count > 0)
                                    pendingDetailGroups.AddRange(pr.PendingDetailGroups);
                                summary.ViewsPlaced += pr.ViewportsPlaced;
                                summary.SchedulesPlaced += pr.SchedulesPlaced;
                                summary.Warnings += pr.Warnings;
                                summary.Errors += pr.Errors;
                                SetCreatedStatus(item, pr.Warnings, pr.Errors);
                                anyWrite = true;
                            }
                            if (processedIndex % 8 == 0) PumpCreateProgress(processedIndex, totalPreview);
                            continue;
                        }

                        if (sheetWork && createdSheet != null && createdSheet.IsValidObject && item.Rule != null &&
                            item.Rule.PlaceViewOnSheet)
                        {
                            // Respect the selection: if this row has nothing ticked to place
                            // (no view, no drafting view, no schedule, no legend,
                            // no View 1/2) skip placement so the preview checkbox state is
                            // honored and no unexpected blank viewport gets placed.
                            if (viewWork || item.ShouldPlaceDraftingView || item.ShouldPlaceSchedule || item.ShouldPlaceLegend ||
                                item.ShouldPlaceView1 || item.ShouldPlaceView2)
                            {
                                var pr = placementService.PlaceViewOnSheet(
                                    _doc, createdView, createdSheet, item, _uidoc);
                                // The view is counted here because the continue below skips the
                                // general counting block further down.
                                if (createdView != null && createdView.IsValidObject)
                                {
                                    summary.ViewsCreated++;
                                    if (!createdViaDependentLayer)
                                        summary.IndependentViewsCreated++;
                                    sessionNames.Add(createdView.Name);
                                }
                                RegisterCreatedSheet(primarySheetIdBySheetNumber, sessionSheetNumbers, summary,
                                    sheetNumber, createdSheet);
                                if (pr.PendingDetailGroups != null && pr.PendingDetailGroups.Count > 0)
                                    pendingDetailGroups.AddRange(pr.PendingDetailGroups);
                                summary.ViewsPlaced += pr.ViewportsPlaced;
                                summary.SchedulesPlaced += pr.SchedulesPlaced;
                                summary.Warnings += pr.Warnings;
                                summary.Errors += pr.Errors;
                                SetCreatedStatus(item, pr.Warnings, pr.Errors);
                                anyWrite = true;
                                if (processedIndex % 8 == 0) PumpCreateProgress(processedIndex, totalPreview);
                                continue;
                            }
                        }

                        // This is reached when there is no sheet placement: the rule does not
                        // place views, no sheet was made, or nothing was ticked to place.
                        bool hasViewRow = createdView != null && createdView.IsValidObject;
                        bool hasSheetRow = createdSheet != null && createdSheet.IsValidObject;
                        if (hasViewRow)
                        {
                            summary.ViewsCreated++;
                            if (!createdViaDependentLayer)
                                summary.IndependentViewsCreated++;
                            sessionNames.Add(createdView.Name);
                            anyWrite = true;
                        }

                        if (hasSheetRow)
                        {
                            RegisterCreatedSheet(primarySheetIdBySheetNumber, sessionSheetNumbers, summary,
                                sheetNumber, createdSheet);
                            anyWrite = true;
                        }

                        if (hasViewRow || hasSheetRow)
                            SetCreatedStatus(item, 0, 0);
                        else if (!HasBlockingError(item))
                            item.Status = AppendStatus(item.Status, "Skipped");
                    }
                    catch (Exception ex)
                    {
                        if (trans != null && trans.GetStatus() == TransactionStatus.Started)
                        {
                            try
                            {
                                // Only a sheet created for this row (sheetToRegister) is deleted.
                                // A sheet reused from an earlier row with the same sheet number
                                // stays, because other rows already hold placements on it.
                                if (createdView != null && createdView.IsValidObject) _doc.Delete(createdView.Id);
                                if (sheetToRegister != null && sheetToRegister.IsValidObject) _doc.Delete(sheetToRegister.Id);
                            }
                            catch { }
                        }

                        // A failed row can leave the create transaction closed. Reopening it here
                        // lets the rows after it keep writing inside the same TransactionGroup.
                        if (trans == null || trans.GetStatus() != TransactionStatus.Started)
                            trans = EnsureCreateTransaction(trans, transactionName);

                        item.Status = "Error: " + ex.Message;
                        summary.Errors++;
                        summary.ErrorMessages.Add("[" + (item.SheetNumber ?? item.ViewName) + "] " + ex.Message);
                    }

                    if (processedIndex % 8 == 0) PumpCreateProgress(processedIndex, totalPreview);
                }

                // Commit only when at least one row wrote something. A run that skipped every row
                // rolls back, so it leaves no empty transaction behind.
                if (trans != null && trans.GetStatus() == TransactionStatus.Started)
                {
                    if (anyWrite)
                        trans.Commit();
                    else
                        trans.RollBack();
                }

                // Matchline processing runs inside the outer TransactionGroup
                // after the create transaction finishes.
                try
                {
                    var matchSvc = new MatchlineService();
                    var allGroups = new List<ViewGroupForMatchline>();
                    foreach (var kvp in viewService.DependentViewsByParent)
                    {
                        var hostView = _doc.GetElement(kvp.Key) as View;
                        allGroups.Add(new ViewGroupForMatchline { HostView = hostView, Views = kvp.Value ?? new List<View>() });
                    }

                    foreach (var kvp in viewService.SplitViewGroups)
                        allGroups.Add(new ViewGroupForMatchline { HostView = null, Views = kvp.Value ?? new List<View>() });

                    // A matchline needs at least two non-null views in the same group. Single-view
                    // groups are ignored.
                    bool hasMatchlineGroups = allGroups.Any(g =>
                        g?.Views != null && g.Views.Count(v => v != null) >= 2);

                    // With matchlines requested but no text type chosen, matchline processing is
                    // skipped entirely, and the user is only warned.
                    if (hasMatchlineGroups && ApplyMatchlines && SelectedMatchlineTagId <= 0)
                    {
                        MessageBox.Show(
                            "Please select a Matchline Text Type under Global Apply.",
                            "Talvinia Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (hasMatchlineGroups)
                    {
                        matchSvc.ProcessMatchlines(_doc, allGroups, ApplyMatchlines,
                            DrawMatchlineAsDetailLine, SelectedMatchlineTagId, SelectedMatchlineStyleId);
                    }
                }
                catch (Exception ex2)
                {
                    MessageBox.Show("Error processing matchlines: " + ex2.Message);
                }

                // Assimilate merges the create transaction and the matchline work into one undo
                // step named by transactionName. A failure here is counted as an error and does
                // not stop the report.
                try { tg.Assimilate(); }
                catch (Exception exGroup) { summary.Errors++; summary.ErrorMessages.Add("Commit failed: " + exGroup.Message); }
            }
            finally
            {
                try { if (trans != null) trans.Dispose(); } catch { }
                if (tg != null) tg.Dispose();
                Mouse.OverrideCursor = null;
                UpdateCreateButtonStateFromPreview();
            }

            // Detail group placement runs outside the outer transaction group.
            if (pendingDetailGroups.Count > 0)
            {
                try
                {
                    var dgResult = placementService.FlushPendingDetailGroups(
                        _doc, _uidoc, pendingDetailGroups);
                    // Reuse SchedulesPlaced slot to count placed detail groups.
                    summary.ViewsPlaced += dgResult.ViewportsPlaced;
                    summary.SchedulesPlaced += dgResult.DetailGroupsPlaced;
                    summary.Warnings += dgResult.Warnings;
                    foreach (var msg in dgResult.Messages)
                        if (!string.IsNullOrWhiteSpace(msg)) summary.ErrorMessages.Add(msg);
                }
                catch (Exception dgEx)
                {
                    summary.Warnings++;
                    summary.ErrorMessages.Add("Detail group placement: " + dgEx.Message);
                }
            }

            dgPreview.Items.Refresh();
            var reporter = new ReportService();
            reporter.ShowReport(summary);
        }

        private void DataGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is DataGrid dg && e.Key == System.Windows.Input.Key.V &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                System.Windows.Input.ModifierKeys.Control)
            {
                // Let Ctrl+V pass through untouched when a TextBox owns the event,
                // so text editors keep their native clipboard paste.
                var pasteSource = e.OriginalSource as DependencyObject
                                  ?? System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
                // A paste into a TextBox is left to the TextBox. Only grid-level Ctrl+V is routed
                // to HandlePaste and marked handled.
                if (FindAncestor<TextBox>(pasteSource) != null)
                    return;

                HandlePaste(dg);
                e.Handled = true;
            }
        }

        private void MultiSelectGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dg = sender as DataGrid;
            if (dg == null)
                return;

            var src = e.OriginalSource as DependencyObject;
            if (src == null)
                return;

            bool shiftHeld = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool ctrlHeld  = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // A plain click only records the multi-row snapshot and leaves the normal DataGrid
            // handling untouched.
            if (!shiftHeld && !ctrlHeld)
            {
                RememberCheckboxRange(dg, src);
                return;
            }

            // Modifier + click on a checkbox or combo cell: do NOT let DataGrid auto-toggle
            // the checkbox. Change the row selection instead so Shift builds the range
            // from the prior selection.

            if (FindAncestor<TextBox>(src) != null)
                return;

            var cb = FindAncestor<CheckBox>(src);
            if (cb == null && FindAncestor<ComboBox>(src) == null)
                return;

            var row = FindAncestor<DataGridRow>(src);
            if (row == null || row.IsNewItem || row.Item == null || row.Item == CollectionView.NewItemPlaceholder)
                return;

            // Edits are committed before the selection changes, so a value typed in the previously
            // focused row is not lost.
            _modifierSelectionInProgress = true;
            try
            {
                try { dg.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
                try { dg.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
                ApplyModifierRowSelection(dg, row.Item, shiftHeld);

                // Handled = true tells the framework we already dealt with the selection
                // change for this PreviewMouseLeftButtonDown. WPF will NOT fire its
                // default checkbox-cell toggle, and shift/ctrl-modified clicks are
                // therefore safe from accidentally flipping the checkbox column value
                // for every row in the range.
                e.Handled = true;
            }
            finally
            {
                // The flag is cleared at Background priority, so the checkbox Click raised by this
                // same mouse gesture still sees it set and ignores the toggle.
                Dispatcher.BeginInvoke(new Action(() => { _modifierSelectionInProgress = false; }), DispatcherPriority.Background);
            }
        }

        private void RememberCheckboxRange(DataGrid grid, DependencyObject src)
        {
            // Any earlier snapshot is dropped first, so a stale range can never apply to a later
            // click.
            _checkboxApplySnapshot.Remove(grid);

            // Only plain checkbox cells (not inside a ComboBox or TextBox) take part
            // in applying a value to the whole multi-row selection.
            if (FindAncestor<CheckBox>(src) == null || FindAncestor<ComboBox>(src) != null ||
                FindAncestor<TextBox>(src) != null)
                return;

            var row = FindAncestor<DataGridRow>(src);
            if (row == null || row.IsNewItem || row.Item == null || row.Item == CollectionView.NewItemPlaceholder)
                return;

            var selected = GetGridSelectedItems(grid);
            // The snapshot is taken before the click reaches the grid, because the grid's own
            // click handling can collapse a multi-row selection to the clicked row. It is kept
            // only when the clicked row was part of a selection of more than one row.
            if (selected.Count > 1 && selected.Contains(row.Item))
                _checkboxApplySnapshot[grid] = selected;
        }

        private static void ApplyModifierRowSelection(DataGrid grid, object item, bool shift)
        {
            if (shift)
            {
                // The anchor is the current item if it is still selected, otherwise the primary
                // selected item.
                var anchor = grid.CurrentItem;
                if (anchor == null || anchor == CollectionView.NewItemPlaceholder || !grid.SelectedItems.Contains(anchor))
                    anchor = grid.SelectedItem;

                var items = grid.Items.Cast<object>()
                    .Where(i => i != null && i != CollectionView.NewItemPlaceholder)
                    .ToList();
                // With no usable anchor the range starts at the first row. A clicked row missing
                // from the item list leaves the selection unchanged.
                int anchorIdx = anchor != null ? items.IndexOf(anchor) : 0;
                int itemIdx = items.IndexOf(item);
                if (anchorIdx < 0) anchorIdx = 0;
                if (itemIdx < 0) return;

                int lo = Math.Min(anchorIdx, itemIdx);
                int hi = Math.Max(anchorIdx, itemIdx);
                grid.SelectedItems.Clear();
                for (int i = lo; i <= hi; i++)
                    grid.SelectedItems.Add(items[i]);
            }
            else if (grid.SelectedItems.Contains(item))
            {
                grid.SelectedItems.Remove(item);
            }
            else
            {
                grid.SelectedItems.Add(item);
            }

            // Without this, the next arrow key or Shift+arrow would start from the old current
            // cell.
            grid.CurrentItem = item;
            // Give the grid a cell so the next arrow-key / Shift+arrow / Space / Return
            // operates on the row we just selected instead of jumping back to origin.
            if (grid.Columns.Count > 0)
            {
                var col = grid.CurrentColumn ?? grid.Columns[0];
                grid.CurrentCell = new DataGridCellInfo(item, col);
            }
        }

        /// <summary>
        /// Fires when a column CheckBox is toggled. Uses the range snapshot taken at
        /// PreviewMouseLeftButtonDown and falls back to the grid's live selected rows
        /// when that snapshot does not apply.
        /// </summary>
        private void GridSelectCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_modifierSelectionInProgress)
                return;

            // Modifier clicks were already turned into selection changes, so no value is applied
            // across rows. The pending snapshot is also discarded.
            if ((System.Windows.Input.Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0)
            {
                var d = this.FindVisualParent<DataGrid>(sender as DependencyObject);
                if (d != null) _checkboxApplySnapshot.Remove(d);
                return;
            }

            var cb = sender as CheckBox;
            if (cb == null || cb.DataContext == null)
                return;

            var grid = this.FindVisualParent<DataGrid>(cb);
            if (grid == null)
                return;

            // Row the clicked checkbox belongs to
            var clickedRow              = cb.DataContext;
            _checkboxApplySnapshot.TryGetValue(grid, out var snapshot);
            _checkboxApplySnapshot.Remove(grid);

            var liveSelected = GetGridSelectedItems(grid);

            // A multi-row snapshot containing the clicked row takes precedence over the live selection
            bool applyToSnapshotRows = snapshot != null && snapshot.Count > 1 && snapshot.Contains(clickedRow);
            bool applyToLiveRows     = !applyToSnapshotRows && liveSelected.Count > 1 && liveSelected.Contains(clickedRow);

            if (!(applyToSnapshotRows || applyToLiveRows))
            {
                // A single-row toggle makes that row the only selected row, unless it already is.
                if (!(liveSelected.Count == 1 && liveSelected.Contains(clickedRow)))
                {
                    grid.SelectedItems.Clear();
                    grid.SelectedItems.Add(clickedRow);
                    grid.CurrentItem         = clickedRow;
                }
                return;
            }

            // The snapshot wins only when the live selection no longer holds a multi-row set
            // containing the clicked row. Otherwise the live selection is used.
            _checkboxRangeOverride = applyToSnapshotRows && (!(liveSelected.Count > 1 && liveSelected.Contains(clickedRow)))
                ? snapshot
                : liveSelected;

            // The column header tells which column the click applies to.
            string columnHeader = FindAncestor<DataGridCell>(cb)?.Column?.Header?.ToString();
            if (string.IsNullOrWhiteSpace(columnHeader))
            {
                // Fall back to the row type when no cell header is available.
                if (clickedRow is ViewSheetRule) columnHeader = "Use";
                else if (clickedRow is SelectableLevel || clickedRow is SelectablePhase || clickedRow is SelectableScopeBox) columnHeader = "Sel";
                else columnHeader = null;
            }

            try
            {
                ApplyGridValueToSelectedRows(grid, clickedRow, columnHeader, cb.IsChecked ?? false, false);
            }
            finally
            {
                // The override is cleared even if applying throws, so it cannot leak into the next
                // edit.
                _checkboxRangeOverride = null;
            }
        }

        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            while (node != null)
            {
                if (node is T match)
                    return match;
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D nodes. A content
                // element such as a Run stops the walk and returns null instead of throwing.
                if (node is not Visual && node is not Visual3D)
                    return null;
                node = VisualTreeHelper.GetParent(node);
            }

            return null;
        }
    }
}
