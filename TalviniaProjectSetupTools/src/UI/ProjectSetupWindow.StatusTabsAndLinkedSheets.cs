/*
 * Handles several parts of the project setup window. It merges creation outcomes and messages into
 * each preview item's status text, normalizes discipline codes against the tree configuration and
 * global rules, and detects demolition phases. Switching the main tab commits pending grid edits,
 * swaps the level, phase and scope box grids to the collections for that tab, and turns the
 * collapsed full-screen layout on or off for result tabs. On the linked-file tab it lists the
 * host's Revit links and builds a tree of a chosen link's sheets with their placed views and
 * schedules. Multiplier text boxes accept digits only, and each commit queues one deferred
 * multiplier apply through the dispatcher.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.Client;
using Talvinia.ProjectSetupTools.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window
    {
        /// <summary>
        /// Merges a creation result into an item's status without losing earlier messages. A status
        /// that already contains "Error" is never changed, so "Created with Errors" also blocks
        /// later calls. Errors replace a blank or "Ready" status or are appended to it. Warnings,
        /// or an existing warning, are appended only when no "Created" text is present yet. Success
        /// replaces only blank, "Ready" or "Duplicate..." statuses. Example: "Warning: name clash"
        /// with 0 warnings and 0 errors becomes "Warning: name clash | Created with Warnings".
        /// </summary>
        private static void SetCreatedStatus(PreviewItem item, int warnings, int errors)
        {
            if (item == null) return;
            string status = item.Status ?? "";
            bool alreadyError = status.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0;
            bool alreadyWarning = status.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0;

            // Because "Created with Errors" contains "Error", this early return also keeps a
            // second creation pass from stacking another suffix.
            if (alreadyError)
                return;

            if (errors > 0)
            {
                item.Status = string.IsNullOrWhiteSpace(status) || status.Equals("Ready", StringComparison.OrdinalIgnoreCase)
                    ? "Created with Errors"
                    : status + " | Created with Errors";
            }
            else if (warnings > 0 || alreadyWarning)
            {
                if (string.IsNullOrWhiteSpace(status) || status.Equals("Ready", StringComparison.OrdinalIgnoreCase))
                    item.Status = "Created with Warnings";
                else if (status.IndexOf("Created", StringComparison.OrdinalIgnoreCase) < 0)
                    item.Status = status + " | Created with Warnings";
            }
            else
            {
                // Any other status, such as a custom message, is left unchanged on a clean result.
                if (string.IsNullOrWhiteSpace(status) || status.Equals("Ready", StringComparison.OrdinalIgnoreCase) || status.StartsWith("Duplicate", StringComparison.OrdinalIgnoreCase))
                    item.Status = "Created Successfully";
            }
        }

        /// <summary>
        /// Adds a message to a status and returns the new text. Placeholder statuses are replaced
        /// outright. Here "Duplicate" must match exactly, unlike the prefix test in
        /// SetCreatedStatus. A message already contained anywhere in the status, ignoring case, is
        /// not added again. Example: "Ready" plus "Missing Title Block" gives "Missing Title
        /// Block". Adding it again leaves the text unchanged, and adding "View exists" then gives
        /// "Missing Title Block | View exists".
        /// </summary>
        private string AppendStatus(string current, string message)
        {
            if (string.IsNullOrWhiteSpace(current) || current.Equals("Ready", StringComparison.OrdinalIgnoreCase) || current.Equals("Duplicate", StringComparison.OrdinalIgnoreCase))
                return message;

            if (current.IndexOf(message, StringComparison.OrdinalIgnoreCase) >= 0)
                return current;

            return current + " | " + message;
        }

        /// <summary>
        /// When a global title block with a positive Id is set to apply, this clears
        /// missing-title-block messages from every non-null preview item. It removes them and adds
        /// no new status text.
        /// </summary>
        private void AddGlobalTitleBlockStatusInfo(List<PreviewItem> items)
        {
            if (!IsGlobalTitleBlockApplyEnabled)
                return;

            TitleBlockInfo tb = GlobalTitleBlock;
            if (tb == null || tb.Id <= 0) return;

            foreach (PreviewItem item in items)
            {
                if (item == null) continue;
                // The prefixed form is removed before the bare form.
                item.Status = RemoveStatusMessage(item.Status, "Error: Missing Title Block");
                item.Status = RemoveStatusMessage(item.Status, "Missing Title Block");
            }
        }

        private string GetPreviewItemViewKind(PreviewItem item)
        {
            // Delegates to the shared view-kind resolver so the preview uses the same
            // classification as the rest of the tool.
            return ViewTemplateKind.Resolve(item);
        }

        /// <summary>
        /// Resolves a discipline entry to the code used for naming. Blank input gives "".
        /// "SITEPLAN" in any case is returned upper-cased. Next come the active tree
        /// configuration's mapping and a matching D value on any of its rules. After that, the
        /// global discipline table is looked up by key, which returns the mapped value, then by
        /// value, which returns the stored spelling. Anything else is returned trimmed. Example: "
        /// siteplan " gives "SITEPLAN".
        /// </summary>
        private string NormalizeDisciplineCode(string discipline)
        {
            if (string.IsNullOrWhiteSpace(discipline))
                return "";

            string value = discipline.Trim();

            if (string.Equals(value, "SITEPLAN", StringComparison.OrdinalIgnoreCase))
                return "SITEPLAN";

            string mapped = GetTreeConfigDValue(value);
            if (!string.IsNullOrWhiteSpace(mapped))
                return mapped;

            if (ActiveTreeConfig?.Rules != null && ActiveTreeConfig.Rules.Any(r =>
                r != null &&
                !string.IsNullOrWhiteSpace(r.DValue) &&
                r.DValue.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                // The trimmed input is returned in its own casing, not the rule's casing.
                return value;
            }

            if (GlobalRules.DisciplineCodes.TryGetValue(value, out string original))
                return original;

            KeyValuePair<string, string> match = GlobalRules.DisciplineCodes.FirstOrDefault(
                kv => kv.Value.Equals(value, StringComparison.OrdinalIgnoreCase));

            // When no entry matches, FirstOrDefault yields a default pair whose Value is null, so
            // this test is what separates a miss from a hit.
            if (!string.IsNullOrWhiteSpace(match.Value))
                return match.Value;

            return value;
        }

        /// <summary>
        /// Treats a phase as demolition when its name, original name, custom name or code contains
        /// "demo" in any case. Example: code "DEMO" or name "Existing Demolition" both return true.
        /// A null phase returns false.
        /// </summary>
        private bool IsDemoPhase(PhaseInfo phase)
        {
            if (phase == null) return false;

            string name = (phase.Name ?? "").Trim();
            string original = (phase.OriginalName ?? "").Trim();
            string custom = (phase.CustomName ?? "").Trim();
            string code = (phase.PhaseCode ?? "").Trim();

            string joined = $"{name} {original} {custom} {code}".ToLowerInvariant();

            return joined.Contains("demo") || joined.Contains("demolition");
        }

        /// <summary>
        /// Tints the level, phase and scope box grids and the grid naming box light blue while the
        /// per-project tab is active. Otherwise it resets them to white with no alternating row
        /// brush. Each control is null-checked, so a missing element is simply skipped.
        /// </summary>
        private void UpdateBottomGridsColor(bool isProjectSelected)
        {
            var bluishLight = isProjectSelected ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#E6F2FF") : System.Windows.Media.Brushes.White;
            var bluishAlt = isProjectSelected ? (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom("#F4F9FF") : null;

            if (dgLevels != null)
            {
                dgLevels.Background = bluishLight;
                dgLevels.RowBackground = bluishLight;
                dgLevels.AlternatingRowBackground = bluishAlt;
            }

            if (dgPhases != null)
            {
                dgPhases.Background = bluishLight;
                dgPhases.RowBackground = bluishLight;
                dgPhases.AlternatingRowBackground = bluishAlt;
            }

            if (dgScopeBoxes != null)
            {
                dgScopeBoxes.Background = bluishLight;
                dgScopeBoxes.RowBackground = bluishLight;
                dgScopeBoxes.AlternatingRowBackground = bluishAlt;
            }

            if (gridNamingBox != null)
            {
                gridNamingBox.Background = bluishLight;
            }
        }

        private void TabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as data grids and combo
            // boxes. This check ignores those and reacts only to tab changes.
            if (e.Source is TabControl)
            {
                if (tabMain?.SelectedItem is TabItem selectedTab)
                {
                    // Pending cell edits are committed before ItemsSource is replaced, so an
                    // in-progress edit is written to the collection it started in.
                    CommitDataGridEdits(dgPhases);
                    CommitDataGridEdits(dgLevels);
                    CommitDataGridEdits(dgScopeBoxes);

                    UpdateBottomGridsColor(selectedTab == tiPerProject);

                    if (selectedTab == tiPerLevel)
                    {
                        ActiveNamingSettings = GlobalRules.LevelNaming;
                        NamingContextText = "FOR VIEW/SHEET PER LEVEL";

                        if (dgLevels != null) dgLevels.ItemsSource = LevelAvailableLevels;
                        if (dgPhases != null) dgPhases.ItemsSource = LevelAvailablePhases;
                        if (dgScopeBoxes != null) dgScopeBoxes.ItemsSource = LevelAvailableScopeBoxes;
                    }
                    else if (selectedTab == tiPerProject)
                    {
                        ActiveNamingSettings = GlobalRules.ProjectNaming;
                        NamingContextText = "FOR VIEW/SHEET PER PROJECT";

                        if (dgLevels != null) dgLevels.ItemsSource = ProjectAvailableLevels;
                        if (dgPhases != null) dgPhases.ItemsSource = ProjectAvailablePhases;
                        if (dgScopeBoxes != null) dgScopeBoxes.ItemsSource = ProjectAvailableScopeBoxes;
                    }
                    else if (selectedTab == tiGeneral)
                    {
                        ActiveNamingSettings = GlobalRules.GeneralNaming;
                        NamingContextText = "FOR GENERAL SHEETS";

                        // The general tab reuses the per-level level and scope box lists but has
                        // its own phase list.
                        if (dgLevels != null) dgLevels.ItemsSource = LevelAvailableLevels;
                        if (dgPhases != null) dgPhases.ItemsSource = GeneralAvailablePhases;
                        if (dgScopeBoxes != null) dgScopeBoxes.ItemsSource = LevelAvailableScopeBoxes;
                    }
                    else
                    {
                        // Other tabs clear the naming context but leave the grids bound to
                        // whatever the previous tab set.
                        ActiveNamingSettings = null;
                        NamingContextText = "";
                    }

                    // Raised so that bindings on these two properties re-evaluate after the naming
                    // context changes.
                    OnPropertyChanged(nameof(IsNamingToolBoxVisible));
                    OnPropertyChanged(nameof(IsLevelScopeVisible));
                }

                // Any of the four result tabs collapses the tree and data panes so the results
                // fill the window.
                bool isPreviewResultsActive =
                    tabPreview?.IsSelected == true ||
                    tabPreviewTree?.IsSelected == true ||
                    tabFirstViewTemplateLogic?.IsSelected == true ||
                    tabLinkedFileSheet?.IsSelected == true;

                if (tabPreview?.IsSelected == true && !PreviewItems.Any())
                {
                    // The preview is built lazily, only the first time its tab is shown with no
                    // items.
                    RefreshPreviewFromCurrentTreeState(switchToPreviewTab: false);
                }

                if (tabLinkedFileSheet?.IsSelected == true && !AvailableLinkedModels.Any())
                {
                    // Links are read from the document only when the linked-file tab opens with an
                    // empty list.
                    LoadLinkedModels();
                }

                SetPreviewFullScreenMode(isPreviewResultsActive);
            }
        }

        /// <summary>
        /// Collapses or restores the project tree column and the project data row. Calling it again
        /// with the current mode does nothing. Sizes are captured only when no saved value exists
        /// and are never cleared, so every later restore uses the first captured width and height.
        /// The Stretch alignment set on the tab control stays in place after leaving the mode.
        /// </summary>
        private void SetPreviewFullScreenMode(bool enabled)
        {
            if (_isPreviewFullScreenMode == enabled)
            {
                return;
            }

            _isPreviewFullScreenMode = enabled;

            if (enabled)
            {
                if (colProjectTree != null && !_savedProjectTreeColumnWidth.HasValue)
                {
                    _savedProjectTreeColumnWidth = colProjectTree.Width;
                }

                if (rowProjectData != null && !_savedProjectDataRowHeight.HasValue)
                {
                    _savedProjectDataRowHeight = rowProjectData.Height;
                }

                if (grdProjectSetupTreeArea != null)
                {
                    grdProjectSetupTreeArea.Visibility = Visibility.Collapsed;
                }

                if (colProjectTree != null)
                {
                    // Collapsing the element alone would leave its grid track taking space, so the
                    // track is also set to zero.
                    colProjectTree.Width = new GridLength(0);
                }

                if (grdProjectDataArea != null)
                {
                    grdProjectDataArea.Visibility = Visibility.Collapsed;
                }

                if (rowProjectData != null)
                {
                    rowProjectData.Height = new GridLength(0);
                }

                if (tabMain != null)
                {
                    tabMain.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    tabMain.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                }
            }
            else
            {
                if (grdProjectSetupTreeArea != null)
                {
                    grdProjectSetupTreeArea.Visibility = Visibility.Visible;
                }

                if (colProjectTree != null && _savedProjectTreeColumnWidth.HasValue)
                {
                    colProjectTree.Width = _savedProjectTreeColumnWidth.Value;
                }

                if (grdProjectDataArea != null)
                {
                    grdProjectDataArea.Visibility = Visibility.Visible;
                }

                if (rowProjectData != null && _savedProjectDataRowHeight.HasValue)
                {
                    rowProjectData.Height = _savedProjectDataRowHeight.Value;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list of Revit link instances in the host document, sorted by instance name.
        /// GetLinkDocument can throw, and any failure is treated as an unloaded link: the title is
        /// empty and IsLoaded is false, so a bad link still appears in the list. The status line
        /// then reports either that no links exist or that the user should pick one.
        /// </summary>
        private void LoadLinkedModels()
        {
            AvailableLinkedModels.Clear();

            IEnumerable<RevitLinkInstance> links = new FilteredElementCollector(_doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .OrderBy(x => x.Name);

            foreach (RevitLinkInstance link in links.ToList())
            {
                Document linkedDoc = null;
                try
                {
                    linkedDoc = link.GetLinkDocument();
                }
                catch
                {
                    linkedDoc = null;
                }

                AvailableLinkedModels.Add(new LinkedModelInfo
                {
                    InstanceId = link.Id.GetIdValue(),
                    Name = link.Name,
                    DocumentTitle = linkedDoc?.Title ?? "",
                    IsLoaded = linkedDoc != null
                });
            }

            if (!AvailableLinkedModels.Any())
            {
                LinkedFileSheetStatus = "No Revit links found in this project.";
            }
            else
            {
                LinkedFileSheetStatus = "Select a linked file.";
            }
        }

        /// <summary>
        /// Fills the tree with the selected link's sheets. The tree is cleared first, so every
        /// early exit leaves it empty with a status explaining why: no selection, a stale instance
        /// id, or an unloaded link. Placeholder sheets are excluded, and sheets are ordered by
        /// number and then name. Each sheet node lists its views before its schedules. Example: 12
        /// sheets give "12 sheets loaded from" followed by the link's display name.
        /// </summary>
        private void LoadLinkedFileSheets()
        {
            LinkedFileSheetTree.Clear();

            if (SelectedLinkedModel == null)
            {
                LinkedFileSheetStatus = "Select a linked file.";
                return;
            }

            Element linkElement = _doc.GetElement(SelectedLinkedModel.InstanceId.ToElementId());
            if (!(linkElement is RevitLinkInstance link))
            {
                LinkedFileSheetStatus = "Selected link instance was not found.";
                return;
            }

            Document linkedDoc = null;
            try
            {
                linkedDoc = link.GetLinkDocument();
            }
            catch
            {
                linkedDoc = null;
            }

            if (linkedDoc == null)
            {
                LinkedFileSheetStatus = "Selected linked file is unloaded or unavailable.";
                return;
            }

            IEnumerable<ViewSheet> sheets = new FilteredElementCollector(linkedDoc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber)
                .ThenBy(s => s.Name);

            List<ViewSheet> sheetList = sheets.ToList();

            foreach (ViewSheet sheet in sheetList)
            {
                LinkedSheetTreeNode sheetNode = new LinkedSheetTreeNode
                {
                    NodeType = "Sheet",
                    SheetNumber = sheet.SheetNumber,
                    SheetName = sheet.Name,
                    Header = sheet.SheetNumber + " - " + sheet.Name
                };

                AddPlacedViewsToLinkedSheetNode(linkedDoc, sheet, sheetNode);
                AddPlacedSchedulesToLinkedSheetNode(linkedDoc, sheet, sheetNode);

                // A sheet with nothing placed gets an explanatory child, so it still expands to
                // show something.
                if (!sheetNode.Children.Any())
                {
                    sheetNode.Children.Add(new LinkedSheetTreeNode
                    {
                        NodeType = "Empty",
                        Header = "No placed views or schedules"
                    });
                }

                LinkedFileSheetTree.Add(sheetNode);
            }

            LinkedFileSheetStatus = $"{sheetList.Count} sheets loaded from {SelectedLinkedModel.DisplayName}.";
        }

        /// <summary>
        /// Adds one child per viewport whose view resolves in the linked document, skipping ids
        /// that resolve to other element types. If reading fails partway, the children added so far
        /// are kept and one warning node follows them.
        /// </summary>
        private void AddPlacedViewsToLinkedSheetNode(Document linkDoc, ViewSheet sheet, LinkedSheetTreeNode sheetNode)
        {
            try
            {
                ISet<ElementId> viewportIds = sheet.GetAllViewports();
                foreach (ElementId viewportId in viewportIds)
                {
                    Element viewportElement = linkDoc.GetElement(viewportId);
                    if (!(viewportElement is Viewport viewport))
                    {
                        continue;
                    }

                    Element viewElement = linkDoc.GetElement(viewport.ViewId);
                    if (!(viewElement is View view))
                    {
                        continue;
                    }

                    sheetNode.Children.Add(new LinkedSheetTreeNode
                    {
                        NodeType = "View",
                        ViewName = view.Name,
                        Header = "View: " + view.Name
                    });
                }
            }
            catch
            {
                sheetNode.Children.Add(new LinkedSheetTreeNode
                {
                    NodeType = "Warning",
                    Header = "Warning: Could not read placed views"
                });
            }
        }

        /// <summary>
        /// Runs a collector over the whole linked document for each sheet, keeps the schedule
        /// instances whose owner view is that sheet, and adds one child per resolvable schedule. On
        /// failure, earlier children are kept and a warning node is added.
        /// </summary>
        private void AddPlacedSchedulesToLinkedSheetNode(Document linkDoc, ViewSheet sheet, LinkedSheetTreeNode sheetNode)
        {
            try
            {
                List<ScheduleSheetInstance> scheduleInstances = new FilteredElementCollector(linkDoc)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Where(x => x.OwnerViewId == sheet.Id)
                    .ToList();

                foreach (ScheduleSheetInstance scheduleInstance in scheduleInstances)
                {
                    Element scheduleElement = linkDoc.GetElement(scheduleInstance.ScheduleId);
                    if (!(scheduleElement is ViewSchedule schedule))
                    {
                        continue;
                    }

                    sheetNode.Children.Add(new LinkedSheetTreeNode
                    {
                        NodeType = "Schedule",
                        ViewName = schedule.Name,
                        Header = "Schedule: " + schedule.Name
                    });
                }
            }
            catch
            {
                sheetNode.Children.Add(new LinkedSheetTreeNode
                {
                    NodeType = "Warning",
                    Header = "Warning: Could not read placed schedules"
                });
            }
        }

        private void BtnRefreshLinkedSheets_Click(object sender, RoutedEventArgs e)
        {
            // Reloading replaces every LinkedModelInfo object, so the selection must be matched
            // again afterwards by instance id.
            LoadLinkedModels();

            if (SelectedLinkedModel != null)
            {
                LinkedModelInfo selected = AvailableLinkedModels.FirstOrDefault(x => x.InstanceId == SelectedLinkedModel.InstanceId);
                // If the link no longer exists this sets the selection to null, and the following
                // load then shows "Select a linked file."
                SelectedLinkedModel = selected;
            }

            LoadLinkedFileSheets();
        }

        private void BtnExpandAllLinkedSheets_Click(object sender, RoutedEventArgs e)
        {
            ExpandOrCollapseTreeView(tvLinkedFileSheets, true);
        }

        private void BtnCollapseAllLinkedSheets_Click(object sender, RoutedEventArgs e)
        {
            ExpandOrCollapseTreeView(tvLinkedFileSheets, false);
        }

        private void MultiplierTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus commits the same way as pressing Enter.
            CommitMultiplierTextBoxAndScheduleApply(sender);
        }

        private void MultiplierTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitMultiplierTextBoxAndScheduleApply(sender);

                try
                {
                    // Exceptions from committing the grid are ignored, so a grid that is not in
                    // edit mode does not stop the Enter handling.
                    dgGeneralRules.CommitEdit(DataGridEditingUnit.Cell, true);
                    dgGeneralRules.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch
                {
                }

                // Marks Enter as handled so it does not bubble up to the grid.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pushes a parent rule's multiplier text into its binding, copies a parsed integer to the
        /// other selected rows, and queues the apply. Child rows are ignored. Re-entry during an
        /// apply or a multi-row edit returns at once, so values written by those operations do not
        /// trigger another round. Text that does not parse as an int, such as "", skips the copy
        /// but still queues the apply.
        /// </summary>
        private void CommitMultiplierTextBoxAndScheduleApply(object sender)
        {
            if (_isApplyingGeneralSheetMultipliers || _isApplyingGridMultiEdit)
            {
                return;
            }

            if (sender is System.Windows.Controls.TextBox tb && tb.DataContext is ViewSheetRule rule && !rule.IsMultiplierChild)
            {
                try
                {
                    tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                }
                catch
                {
                }

                if (dgGeneralRules != null && int.TryParse(tb.Text, out int value))
                {
                    ApplyGridValueToSelectedRows(dgGeneralRules, rule, "Multiplier", value, incrementStrings: false);
                }

                ScheduleGeneralSheetMultiplierApply();
            }
        }

        /// <summary>
        /// Coalesces multiplier applies so that at most one is queued at a time. Background
        /// priority runs it after pending input and layout work, so the grid edits are committed
        /// first. The flag is cleared at the start of the callback, letting edits made during the
        /// apply queue a new one. A failure is shown in a Revit dialog instead of propagating out
        /// of the dispatcher.
        /// </summary>
        private void ScheduleGeneralSheetMultiplierApply()
        {
            if (_isApplyingGeneralSheetMultipliers || _isMultiplierApplyScheduled)
            {
                return;
            }

            _isMultiplierApplyScheduled = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _isMultiplierApplyScheduled = false;

                    try
                    {
                        dgGeneralRules.CommitEdit(DataGridEditingUnit.Cell, true);
                        dgGeneralRules.CommitEdit(DataGridEditingUnit.Row, true);
                    }
                    catch
                    {
                    }

                    ApplyGeneralSheetMultipliersSafe();
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Talvinia Tools Project Setup", "Multiplier update failed safely:\n" + ex.Message);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void DgGeneralRules_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The shared cell-edit handling runs first for every column.
            DataGrid_CellEditEnding(sender, e);

            // The column is matched by its exact header text "Multiplier". The apply is deferred
            // because the edited value has not reached the row yet while this event is running.
            if (e.Column?.Header?.ToString() == "Multiplier")
            {
                Dispatcher.BeginInvoke(new Action(CommitGeneralRulesEditAndApplyMultiplier), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void CommitGeneralRulesEditAndApplyMultiplier()
        {
            // Kept as a separate method so it can be passed as a dispatcher Action.
            ScheduleGeneralSheetMultiplierApply();
        }

        private void MultiplierTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text unless every character is a digit, so signs and decimal points
            // cannot be entered.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Cancels a paste unless it is string data made only of digits, and cancels every non-text
        /// paste format as well.
        /// </summary>
        private void MultiplierTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string));
                if (!text.All(char.IsDigit))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Calls the guarded multiplier apply directly, without the dispatcher queue.
        /// </summary>
        private void ApplyGeneralSheetMultipliers()
        {
            ApplyGeneralSheetMultipliersSafe();
        }
    }
}
