/*
 * Builds the sheet preview tree and the optional dependent-view tree from preview items, then
 * keeps the items' ShouldCreate/ShouldPlace flags in step with the tree's checkboxes. A rebuild
 * first captures each node's check state under a text key, clears and rebuilds the nodes, and
 * restores each state by matching the same key. It then copies the tree's checks onto the items.
 * The _isUpdatingPreviewTreeChecks flag makes PreviewTreeNodeCheckBox_Changed ignore checkbox
 * events raised while the tree is rebuilt or while a sheet's uncheck cascades to its children.
 * After a rebuild, missing template ids are filled from the items' template objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow
    {
        //=== Sheet preview ===

        private void BuildPreviewTree(IEnumerable<PreviewItem> items)
        {
            // Returns before the flag is touched, so nothing is cleared and no template ids are
            // restored.
            if (PreviewTreeRoot == null)
                return;

            // Saves the previous value rather than assuming false, so a rebuild nested inside
            // another update leaves the flag as the outer caller set it.
            var wasUpdatingChecks = _isUpdatingPreviewTreeChecks;
            _isUpdatingPreviewTreeChecks = true;
            try
            {
            // Must run before the Clear calls below, because the keys are read from the nodes
            // being replaced.
            var checkedStates = CapturePreviewTreeCheckStates();

            PreviewTreeRoot.Clear();
            if (DependentPreviewTreeRoot != null)
                DependentPreviewTreeRoot.Clear();

            // Returning here still runs the finally block, but leaves both trees empty and skips
            // the selection sync and RestorePreviewTemplateIdsFromObjects further down.
            if (items == null)
                return;

            // === Build dependent view tree first (grouped by dependent group) ===
            if (DependentPreviewTreeRoot != null && IsDependentViewEnabled)
            {
                // Only non-general items whose rule creates a view take part. An item with no
                // scope box is looked up with id 0, and a negative row drops it. The key splits
                // one dependent group by level, phase and rule instance. For example, row 2, level
                // 311, phase 5 and rule 7 give "DepGroup_2_311_5_7", and a null level leaves that
                // segment empty.
                var depGroups = items
                    .Where(i => i != null && i.Rule != null && i.Rule.CreateView && !i.IsGeneralSheet)
                    .Select(i => new { Item = i, DepGroupRow = GetDependentGroupRowForScopeBox(i.ScopeBox?.Id ?? 0) })
                    .Where(x => x.DepGroupRow >= 0)
                    .GroupBy(x => $"DepGroup_{x.DepGroupRow}_{x.Item.Level?.Id}_{x.Item.PhaseId}_{x.Item.Rule?.RuleInstanceId}")
                    .ToList();

                foreach (var depGroup in depGroups)
                {
                    var groupItems = depGroup.Select(x => x.Item).ToList();

                    // The fallback name comes from GetCommonPrefix over the group's view names. It
                    // is used only when the first item carries no ParentViewName of its own.
                    var parentViewName = GetCommonPrefix(groupItems.Select(s => s.ViewName));
                    // Priority is the first item's stored ParentViewName, then the prefix with
                    // trailing dashes, spaces and underscores trimmed, then the literal "Parent
                    // View". For example, a prefix of "L1 Plan - " gives "L1 Plan".
                    var parentName = !string.IsNullOrWhiteSpace(groupItems[0].ParentViewName)
                        ? groupItems[0].ParentViewName
                        : (!string.IsNullOrWhiteSpace(parentViewName)
                            ? parentViewName.TrimEnd('-', ' ', '_')
                            : "Parent View");

                    // Dependent nodes get no check state from checkedStates; only the regular
                    // sheet tree is captured and restored.
                    var parentNode = new DependentPreviewTreeNode
                    {
                        Header = parentName,
                        ParentViewName = parentName,
                        IsParent = true,
                        GroupKey = depGroup.Key,
                        IsExpanded = true
                    };

                    foreach (var groupItem in groupItems)
                    {
                        groupItem.ParentViewName = parentName;

                        parentNode.Children.Add(new DependentPreviewTreeNode
                        {
                            Header = groupItem.ViewName,
                            IsParent = false,
                            PreviewItem = groupItem,
                            IsExpanded = true
                        });
                    }

                    DependentPreviewTreeRoot.Add(parentNode);
                }
            }

            // === Build regular tree ===
            var groupedBySheetNumber = items
                .Where(i => i != null)
                .GroupBy(i => (i.SheetNumber ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key)
                .ToList();

            // Items are grouped by trimmed sheet number, ignoring case, so " a1" and "A1" share a
            // node. A null or blank number groups under the empty key, and groups are ordered by
            // that key.
            foreach (var parent in groupedBySheetNumber)
            {
                var first = parent.First();
                // A blank key shows as "No Sheet No.". The name is the first non-blank trimmed
                // sheet name in the group, or "No Sheet Name" if there is none.
                var sheetNumberDisplay = string.IsNullOrWhiteSpace(parent.Key) ? "No Sheet No." : parent.Key;
                var sheetNameDisplay =
                    parent.Select(i => (i.SheetName ?? "").Trim())
                          .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "No Sheet Name";

                var sheetHeader = sheetNumberDisplay + " - " + sheetNameDisplay;

                // This key format must match the one built in CapturePreviewTreeCheckStates.
                // Because the header includes the sheet name, renaming a sheet loses its stored
                // state. A node with no stored state defaults to checked.
                var sheetNodeKey = "SHEET|" + sheetHeader;
                var sheetNode = new PreviewTreeNode
                {
                    Header = sheetHeader,
                    NodeType = "Sheet",
                    PreviewItem = first,
                    IsChecked = !checkedStates.TryGetValue(sheetNodeKey, out var sheetChecked) || sheetChecked
                };

                // Materialized so the group can be walked here and again by the All check below.
                var sameSheetItems = parent.ToList();

                // These flags make each placeable kind appear at most once per sheet, taken from
                // the first item in the group that has a value. View nodes, by contrast, are added
                // once for each non-general item.
                bool addedDrafting = false;
                bool addedLegend = false;
                bool addedSchedule = false;
                bool addedView1 = false;
                bool addedView2 = false;
                bool addedGeneralSheetContent = false;

                foreach (var child in sameSheetItems)
                {
                    // General-sheet items add no View node. They only record whether they carry
                    // drafting, legend or schedule content, which decides the Blank node below.
                    if (child.IsGeneralSheet)
                    {
                        var generalDraftingSelections = GetSelectedPlaceableNames(child, "Drafting");
                        var generalLegendSelections = GetSelectedPlaceableNames(child, "Legend");
                        var generalScheduleSelections = GetSelectedPlaceableNames(child, "Schedule");

                        if (!string.IsNullOrEmpty(generalDraftingSelections) ||
                            !string.IsNullOrEmpty(generalLegendSelections) ||
                            !string.IsNullOrEmpty(generalScheduleSelections))
                        {
                            addedGeneralSheetContent = true;
                        }
                    }
                    else
                    {
                        var viewHeader = "View: " + child.ViewName;
                        // Same CHILD|sheet|type|header shape that CapturePreviewTreeCheckStates
                        // produces from NodeType, so a view's check survives a rebuild when its
                        // header is unchanged.
                        var viewNodeKey = "CHILD|" + sheetHeader + "|View|" + viewHeader;

                        sheetNode.Children.Add(new PreviewTreeNode
                        {
                            Header = viewHeader,
                            NodeType = "View",
                            PreviewItem = child,
                            IsChecked = !checkedStates.TryGetValue(viewNodeKey, out var viewChecked) || viewChecked
                        });
                    }

                    // Placeable checks run for every item, general or not, so a general-sheet item
                    // can supply the sheet's Drafting, Legend or Schedule node.
                    if (!addedDrafting)
                    {
                        var draftingSelections = GetSelectedPlaceableNames(child, "Drafting");
                        if (!string.IsNullOrEmpty(draftingSelections))
                        {
                            var nodeHeader = "Drafting View: " + draftingSelections;
                            var nodeKey = "CHILD|" + sheetHeader + "|DraftingView|" + nodeHeader;

                            sheetNode.Children.Add(new PreviewTreeNode
                            {
                                Header = nodeHeader,
                                NodeType = "DraftingView",
                                PreviewItem = child,
                                IsChecked = !checkedStates.TryGetValue(nodeKey, out var checkedState) || checkedState
                            });

                            addedDrafting = true;
                        }
                    }

                    if (!addedLegend)
                    {
                        var legendSelections = GetSelectedPlaceableNames(child, "Legend");
                        if (!string.IsNullOrEmpty(legendSelections))
                        {
                            var nodeHeader = "Legend: " + legendSelections;
                            var nodeKey = "CHILD|" + sheetHeader + "|Legend|" + nodeHeader;

                            sheetNode.Children.Add(new PreviewTreeNode
                            {
                                Header = nodeHeader,
                                NodeType = "Legend",
                                PreviewItem = child,
                                IsChecked = !checkedStates.TryGetValue(nodeKey, out var checkedState) || checkedState
                            });

                            addedLegend = true;
                        }
                    }

                    if (!addedSchedule)
                    {
                        var scheduleSelections = GetSelectedPlaceableNames(child, "Schedule");
                        if (!string.IsNullOrEmpty(scheduleSelections))
                        {
                            var nodeHeader = "Schedule: " + scheduleSelections;
                            var nodeKey = "CHILD|" + sheetHeader + "|Schedule|" + nodeHeader;

                            sheetNode.Children.Add(new PreviewTreeNode
                            {
                                Header = nodeHeader,
                                NodeType = "Schedule",
                                PreviewItem = child,
                                IsChecked = !checkedStates.TryGetValue(nodeKey, out var checkedState) || checkedState
                            });

                            addedSchedule = true;
                        }
                    }

                    if (!addedView1)
                    {
                        // The item's own PlaceView1 name wins and the rule's is the fallback.
                        // "<None>" is matched exactly, while "NA" is matched ignoring case.
                        var view1Name = string.IsNullOrEmpty(child.PlaceView1?.Name) ? child.Rule?.PlaceView1?.Name ?? "" : child.PlaceView1.Name;
                        if (!string.IsNullOrEmpty(view1Name) && view1Name != "<None>" && !string.Equals(view1Name, "NA", StringComparison.OrdinalIgnoreCase))
                        {
                            var nodeHeader = "View 1: " + view1Name;
                            var nodeKey = "CHILD|" + sheetHeader + "|View1|" + nodeHeader;

                            sheetNode.Children.Add(new PreviewTreeNode
                            {
                                Header = nodeHeader,
                                NodeType = "View1",
                                PreviewItem = child,
                                IsChecked = !checkedStates.TryGetValue(nodeKey, out var checkedState) || checkedState
                            });

                            addedView1 = true;
                        }
                    }

                    if (!addedView2)
                    {
                        // Same precedence and exclusions as View 1, applied to the second placed
                        // view.
                        var view2Name = string.IsNullOrEmpty(child.PlaceView2?.Name) ? child.Rule?.PlaceView2?.Name ?? "" : child.PlaceView2.Name;
                        if (!string.IsNullOrEmpty(view2Name) && view2Name != "<None>" && !string.Equals(view2Name, "NA", StringComparison.OrdinalIgnoreCase))
                        {
                            var nodeHeader = "View 2: " + view2Name;
                            var nodeKey = "CHILD|" + sheetHeader + "|View2|" + nodeHeader;

                            sheetNode.Children.Add(new PreviewTreeNode
                            {
                                Header = nodeHeader,
                                NodeType = "View2",
                                PreviewItem = child,
                                IsChecked = !checkedStates.TryGetValue(nodeKey, out var checkedState) || checkedState
                            });

                            addedView2 = true;
                        }
                    }
                }

                // View 1 and View 2 placements are not part of this test. A general-only sheet
                // whose only content is a placed view therefore gets both a View node and a Blank
                // node.
                var isSheetOnly =
                    sameSheetItems.All(i => i.IsGeneralSheet) &&
                    !addedGeneralSheetContent &&
                    !addedDrafting &&
                    !addedSchedule &&
                    !addedLegend;

                if (isSheetOnly)
                {
                    // The Blank node reuses the first item so that
                    // ApplyPreviewTreeSelectionToItems can still set ShouldCreateSheet for it.
                    var firstItem = sameSheetItems.First();

                    var nodeHeader = "Blank Sheet";
                    var nodeKey = "CHILD|" + sheetHeader + "|Blank|" + nodeHeader;

                    sheetNode.Children.Add(new PreviewTreeNode
                    {
                        Header = nodeHeader,
                        NodeType = "Blank",
                        PreviewItem = firstItem,
                        IsChecked = !checkedStates.TryGetValue(nodeKey, out var checkedState) || checkedState
                    });
                }

                PreviewTreeRoot.Add(sheetNode);
            }

            // Pushes the restored check states onto the items before the view refreshes, so the
            // flags match what is displayed.
            ApplyPreviewTreeSelectionToItems();

            // Refresh the tree view
            if (tvPreviewTree != null)
            {
                // Any exception from Refresh is swallowed, so the rebuild and the flag restore
                // still complete.
                try
                {
                    tvPreviewTree.Items.Refresh();
                }
                catch
                {
                    // Ignore refresh errors
                }
            }
            }
            finally
            {
                // Restored in finally so an exception during the build does not leave checkbox
                // events permanently ignored.
                _isUpdatingPreviewTreeChecks = wasUpdatingChecks;
            }

            // Runs outside the try, and only when the build above ran to completion.
            RestorePreviewTemplateIdsFromObjects();
        }

        /// <summary>
        /// Returns one display string for a sheet item's drafting, schedule or legend content. An
        /// explicit name on the item takes precedence over the rule's multi-select list. List
        /// entries count only if they are selected, have a positive id and a non-blank name, and
        /// are not "&lt;None&gt;" or "NA". They are joined with ", ", so selected legends "A" and
        /// "B" give "A, B". An unknown kind yields "".
        /// </summary>
        private static string GetSelectedPlaceableNames(PreviewItem item, string kind)
        {
            // Returns "" when the rule is missing, even if the item's own DraftingViewName,
            // ScheduleName or LegendName is set.
            if (item?.Rule == null)
                return "";

            IEnumerable<string> names;
            switch (kind)
            {
                case "Drafting":
                    // The query is lazy and is only enumerated by string.Join, so it is never run
                    // when an item-level name returns first.
                    names = (item.Rule.DraftingViews ?? Enumerable.Empty<MultiSelectViewInfo>())
                        .Where(x => x.IsSelected && x.Info != null &&
                                    x.Info.Id > 0 &&
                                    !string.IsNullOrWhiteSpace(x.Info.Name) &&
                                    !string.Equals(x.Info.Name, "<None>", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(x.Info.Name, "NA", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Info.Name);
                    break;

                case "Schedule":
                    names = (item.Rule.Schedules ?? Enumerable.Empty<MultiSelectViewInfo>())
                        .Where(x => x.IsSelected && x.Info != null &&
                                    x.Info.Id > 0 &&
                                    !string.IsNullOrWhiteSpace(x.Info.Name) &&
                                    !string.Equals(x.Info.Name, "<None>", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(x.Info.Name, "NA", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Info.Name);
                    break;

                case "Legend":
                    names = (item.Rule.Legends ?? Enumerable.Empty<MultiSelectViewInfo>())
                        .Where(x => x.IsSelected && x.Info != null &&
                                    x.Info.Id > 0 &&
                                    !string.IsNullOrWhiteSpace(x.Info.Name) &&
                                    !string.Equals(x.Info.Name, "<None>", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(x.Info.Name, "NA", StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Info.Name);
                    break;

                default:
                    names = Enumerable.Empty<string>();
                    break;
            }

            // Item-level names exclude only "<None>", ignoring case. Unlike list entries, an item
            // name of "NA" is returned as is.
            if (kind == "Drafting" &&
                !string.IsNullOrWhiteSpace(item.DraftingViewName) &&
                !string.Equals(item.DraftingViewName, "<None>", StringComparison.OrdinalIgnoreCase))
            {
                return item.DraftingViewName.Trim();
            }

            if (kind == "Schedule" &&
                !string.IsNullOrWhiteSpace(item.ScheduleName) &&
                !string.Equals(item.ScheduleName, "<None>", StringComparison.OrdinalIgnoreCase))
            {
                return item.ScheduleName.Trim();
            }

            if (kind == "Legend" &&
                !string.IsNullOrWhiteSpace(item.LegendName) &&
                !string.Equals(item.LegendName, "<None>", StringComparison.OrdinalIgnoreCase))
            {
                return item.LegendName.Trim();
            }

            // An empty or all-whitespace join falls through to the "" below.
            var selected = string.Join(", ", names);
            if (!string.IsNullOrWhiteSpace(selected))
                return selected;

            return "";
        }

        /// <summary>
        /// Handles a user toggling a node's checkbox, then re-derives every item's flags from the
        /// whole tree.
        /// </summary>
        private void PreviewTreeNodeCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Events raised while BuildPreviewTree or the cascade below is running are ignored.
            if (_isUpdatingPreviewTreeChecks)
                return;

            if (!(sender is CheckBox cb) ||
                !(cb.DataContext is PreviewTreeNode node))
                return;

            try
            {
                _isUpdatingPreviewTreeChecks = true;

                // Unchecking a sheet unchecks all of its children. Checking a sheet again does not
                // re-check them.
                if (node.NodeType == "Sheet" && !node.IsChecked)
                {
                    foreach (var child in node.Children)
                    {
                        child.IsChecked = false;
                    }
                }
            }
            finally
            {
                // Reset to false rather than to a saved value. This handler runs only when the
                // flag was already false, because of the guard above.
                _isUpdatingPreviewTreeChecks = false;
            }

            ApplyPreviewTreeSelectionToItems();
        }

        /// <summary>
        /// Recomputes the create and place flags of all PreviewItems from the sheet tree's current
        /// checks.
        /// </summary>
        private void ApplyPreviewTreeSelectionToItems()
        {
            // With an empty or missing tree, the items keep whatever flags they already had.
            if (PreviewTreeRoot == null || PreviewTreeRoot.Count == 0)
                return;

            // Every flag is cleared first, so an item that no node references ends with all flags
            // false.
            foreach (var item in PreviewItems)
            {
                item.ShouldCreateSheet = false;
                item.ShouldCreateView = false;
                item.ShouldPlaceDraftingView = false;
                item.ShouldPlaceSchedule = false;
                item.ShouldPlaceLegend = false;
                item.ShouldPlaceView1 = false;
                item.ShouldPlaceView2 = false;
            }

            foreach (var sheetNode in PreviewTreeRoot)
            {
                bool sheetChecked = sheetNode.IsChecked;

                // The sheet flag goes to the sheet node's own item and to every child's item, so
                // all items placed on the sheet follow the sheet's check.
                foreach (var item in GetPreviewItemsForSheetNode(sheetNode))
                {
                    item.ShouldCreateSheet = sheetChecked;
                }

                foreach (var child in sheetNode.Children)
                {
                    if (child.PreviewItem == null)
                        continue;

                    // View creation follows only the view's own check, so a view is still created
                    // under an unchecked sheet. Placements require both the child and the sheet to
                    // be checked. Blank nodes need no branch because the sheet flag already covers
                    // them.
                    if (child.NodeType == "View")
                        child.PreviewItem.ShouldCreateView = child.IsChecked;

                    else if (child.NodeType == "DraftingView")
                        child.PreviewItem.ShouldPlaceDraftingView = child.IsChecked && sheetChecked;

                    else if (child.NodeType == "Schedule")
                        child.PreviewItem.ShouldPlaceSchedule = child.IsChecked && sheetChecked;

                    else if (child.NodeType == "Legend")
                        child.PreviewItem.ShouldPlaceLegend = child.IsChecked && sheetChecked;

                    else if (child.NodeType == "View1")
                        child.PreviewItem.ShouldPlaceView1 = child.IsChecked && sheetChecked;

                    else if (child.NodeType == "View2")
                        child.PreviewItem.ShouldPlaceView2 = child.IsChecked && sheetChecked;
                }
            }
        }

        /// <summary>
        /// Fills each template id that is zero or negative from its template object's id when that
        /// id is positive. An id that is already positive is never overwritten.
        /// </summary>
        private void RestorePreviewTemplateIdsFromObjects()
        {
            foreach (var item in PreviewItems)
            {
                if (item == null)
                    continue;

                if (item.FirstTemplateId <= 0 && item.FirstTemplate != null && item.FirstTemplate.Id > 0)
                    item.FirstTemplateId = item.FirstTemplate.Id;

                if (item.Template2Id <= 0 && item.Template2 != null && item.Template2.Id > 0)
                    item.Template2Id = item.Template2.Id;

                if (item.Template3Id <= 0 && item.Template3 != null && item.Template3.Id > 0)
                    item.Template3Id = item.Template3.Id;

                if (item.SecondTemplateId <= 0 && item.SecondTemplate != null && item.SecondTemplate.Id > 0)
                    item.SecondTemplateId = item.SecondTemplate.Id;

                if (item.FinalTemplateId <= 0 && item.FinalTemplate != null && item.FinalTemplate.Id > 0)
                    item.FinalTemplateId = item.FinalTemplate.Id;
            }
        }

        /// <summary>
        /// Collects the sheet node's item and its children's items into a set, so an item that
        /// backs several nodes is counted once.
        /// </summary>
        private IEnumerable<PreviewItem> GetPreviewItemsForSheetNode(PreviewTreeNode sheetNode)
        {
            var result = new HashSet<PreviewItem>();

            if (sheetNode.PreviewItem != null)
                result.Add(sheetNode.PreviewItem);

            foreach (var child in sheetNode.Children)
            {
                if (child.PreviewItem != null)
                    result.Add(child.PreviewItem);
            }

            return result;
        }

        /// <summary>
        /// Keys are "SHEET|header" for sheets and "CHILD|sheet header|NodeType|child header" for
        /// children, matching what BuildPreviewTree looks up. If two nodes produce the same key,
        /// the later one overwrites the earlier. The dependent tree is not recorded.
        /// </summary>
        private Dictionary<string, bool> CapturePreviewTreeCheckStates()
        {
            var result = new Dictionary<string, bool>();

            foreach (var sheetNode in PreviewTreeRoot)
            {
                result["SHEET|" + sheetNode.Header] = sheetNode.IsChecked;

                foreach (var child in sheetNode.Children)
                {
                    result[$"CHILD|{sheetNode.Header}|{child.NodeType}|{child.Header}"] = child.IsChecked;
                }
            }

            return result;
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Raises PropertyChanged with the calling member's name unless a name is passed.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));


        /// <summary>
        /// Maps each cell key, ignoring case, to its chosen template id. A positive
        /// SelectedTemplateId wins over SelectedTemplate.Id, and a cell whose resulting id is not
        /// positive is left out. For example, a cell with id 0 and a template of id 42 maps to 42.
        /// </summary>
        private static Dictionary<string, long> SelectedTemplateMap(IEnumerable<FirstViewTemplateLogicCell> cells)
        {
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            if (cells == null)
                return map;

            foreach (var cell in cells)
            {
                // Null cells and blank keys are skipped. A repeated key keeps the last cell's id.
                if (cell == null || string.IsNullOrWhiteSpace(cell.Key))
                    continue;

                var selectedTemplateId =
                    cell.SelectedTemplateId > 0
                        ? cell.SelectedTemplateId
                        : cell.SelectedTemplate?.Id ?? 0;

                if (selectedTemplateId > 0)
                    map[cell.Key] = selectedTemplateId;
            }

            return map;
        }
    }
}
