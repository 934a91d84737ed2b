/*
 * Restores saved profile data into the window's live state. It turns a stored rule profile into a
 * bound ViewSheetRule, reapplies saved check states to the project tree, and restores the global
 * apply settings, including the dependent-view grid. Saved references to project elements are
 * looked up in the window's Available and LevelAvailable lists, so those lists must be filled
 * before these methods run. In the global settings an id match is tried first, then a
 * case-insensitive name match. The tree restore sets leaf states with side effects suppressed,
 * expands checked branches, then refreshes the rule views.
 */
using Talvinia.ProjectSetupTools.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        private ViewSheetRule FromRuleProfile(ViewSheetRuleProfile p)
        {
            // A blank RuleInstanceId gets a fresh GUID, so every restored rule has an id.
            // Multiplier is clamped to at least 1, so a saved 0 or -3 becomes 1.
            ViewSheetRule rule = new ViewSheetRule { RuleInstanceId = string.IsNullOrWhiteSpace(p.RuleInstanceId) ? Guid.NewGuid().ToString() : p.RuleInstanceId, Use = p.Use, Discipline = p.Discipline, SubDiscipline = p.SubDiscipline, ViewGroup = p.ViewGroup, RuleNumber = p.RuleNumber, SheetNumberRule = p.SheetNumberRule, SheetNameRule = p.SheetNameRule, ViewNameRule = p.ViewNameRule, TitleOnSheetRule = p.TitleOnSheetRule, CreateView = p.CreateView, CreateSheet = p.CreateSheet, PlaceViewOnSheet = p.PlaceViewOnSheet, IsGeneralSheet = p.IsGeneralSheet, ScopeBoxMode = p.ScopeBoxMode, Multiplier = p.Multiplier < 1 ? 1 : p.Multiplier, IsMultiplierChild = p.IsMultiplierChild, MultiplierParentId = p.MultiplierParentId, MultiplierIndex = p.MultiplierIndex };
            PlanViewType planType;
            // Parsing ignores case. A blank or unparsable value leaves PlanViewType at its
            // default.
            if (!string.IsNullOrWhiteSpace(p.PlanViewType) && Enum.TryParse(p.PlanViewType, true, out planType)) rule.PlanViewType = planType;
            rule.RevitViewType = FindByIdOrName(AvailableViewTypes, p.RevitViewTypeId, p.RevitViewTypeName, x => x.Id, x => x.Name);
            rule.TitleBlock = FindByIdOrName(AvailableTitleBlocks, p.TitleBlockId, p.TitleBlockName, x => x.Id, x => x.Name);
            rule.Template2 = FindByIdOrName(AvailableViewTemplates, p.Template2Id, p.Template2Name, x => x.Id, x => x.Name);
            rule.Template3 = FindByIdOrName(AvailableViewTemplates, p.Template3Id, p.Template3Name, x => x.Id, x => x.Name);
            rule.ViewTemplate = FindByIdOrName(AvailableViewTemplates, p.ViewTemplateId, p.ViewTemplateName, x => x.Id, x => x.Name);
            rule.TargetLevel = FindByIdOrName(LevelAvailableLevels.Select(x => x.Info), p.TargetLevelId, p.TargetLevelName, x => x.Id, x => x.Name);
            rule.Phase = FindByIdOrName(LevelAvailablePhases.Select(x => x.Info), p.PhaseId, p.PhaseName, x => x.Id, x => x.Name);
            rule.ScopeBox = FindByIdOrName(LevelAvailableScopeBoxes.Select(x => x.Info), p.ScopeBoxId, p.ScopeBoxName, x => x.Id, x => x.Name);
            // Must run before the selection loops below, which walk rule.DraftingViews, Schedules
            // and Legends.
            InitializeMultiSelectLists(rule);
            // An item is selected when its id is in the saved ids or its name is in the saved
            // names. Names are checked only when the saved id list is non-null, so a profile with
            // names but no id list selects nothing.
            if (p.DraftingViewIds != null) foreach (MultiSelectViewInfo item in rule.DraftingViews) if (p.DraftingViewIds.Contains(item.Info.Id) || (p.DraftingViewNames != null && p.DraftingViewNames.Contains(item.Info.Name))) item.IsSelected = true;
            if (p.ScheduleIds != null) foreach (MultiSelectViewInfo item in rule.Schedules) if (p.ScheduleIds.Contains(item.Info.Id) || (p.ScheduleNames != null && p.ScheduleNames.Contains(item.Info.Name))) item.IsSelected = true;
            if (p.LegendIds != null) foreach (MultiSelectViewInfo item in rule.Legends) if (p.LegendIds.Contains(item.Info.Id) || (p.LegendNames != null && p.LegendNames.Contains(item.Info.Name))) item.IsSelected = true;
            rule.PlaceView1 = FindByIdOrName(AvailablePlaceableElements, p.PlaceView1Id, p.PlaceView1Name, x => x.Id, x => x.Name);
            rule.PlaceView2 = FindByIdOrName(AvailablePlaceableElements, p.PlaceView2Id, p.PlaceView2Name, x => x.Id, x => x.Name);
            // A rule in Dependent View mode, or whose scope box has id -101, is rewritten to
            // Independent View.
            if (string.Equals(rule.ScopeBoxMode, "Dependent View", StringComparison.OrdinalIgnoreCase) ||
                (rule.ScopeBox != null && rule.ScopeBox.Id == -101L))
            {
                rule.ScopeBoxMode = "Independent View";
                // Picks the entry with id -100 or named Independent View. If none exists, ScopeBox
                // becomes null.
                rule.ScopeBox = LevelAvailableScopeBoxes.Select(x => x.Info).FirstOrDefault(x => x.Id == -100L || string.Equals(x.Name, "Independent View", StringComparison.OrdinalIgnoreCase));
            }
            // The handler is attached only after every field is set, so the assignments above do
            // not reach Rule_PropertyChanged.
            rule.PropertyChanged += Rule_PropertyChanged;
            UpdateRuleFilteredTemplates(rule);
            return rule;
        }

        private void ApplyProjectTreeStates(List<TreeCheckStateProfile> states)
        {
            // A null or empty state list returns at once and leaves current checks in place; it
            // does not uncheck anything.
            if (states == null || states.Count == 0 || _treeRoot == null || _treeRoot.Count == 0) return;

            // Paths are trimmed and grouped without regard to case, and the last entry wins. For
            // example, "A/B" true followed by "a/b " false yields false.
            Dictionary<string, bool> map = states
                .Where(x => !string.IsNullOrWhiteSpace(x.Path))
                .GroupBy(x => x.Path.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().IsChecked, StringComparer.OrdinalIgnoreCase);

            // The flag is set while leaves change so their check side effects are held back. The
            // finally block clears it even if a step throws.
            _suppressTreeCheckSideEffects = true;
            try
            {
                // Leaves are set first for all roots. The expand pass then sees the final states.
                foreach (TreeItemViewModel root in _treeRoot)
                    ApplyProjectTreeLeafStates(root, string.Empty, map);

                foreach (TreeItemViewModel root in _treeRoot)
                    ExpandTreeWhereChecked(root);
            }
            finally
            {
                _suppressTreeCheckSideEffects = false;
            }

            // Refresh failures are swallowed so a view error does not undo the restore.
            try
            {
                _levelRulesView?.Refresh();
                _projectRulesView?.Refresh();
                _generalRulesView?.Refresh();
                tvProjectSetup?.Items.Refresh();
            }
            catch { }
        }

        private void ApplyProjectTreeLeafStates(TreeItemViewModel node, string parentPath, Dictionary<string, bool> map)
        {
            if (node == null) return;

            // Node names are joined with "/", so root "A" with child "B" gives "A/B". Node names
            // are not trimmed, unlike the map keys.
            string currentPath = string.IsNullOrWhiteSpace(parentPath) ? node.Name : parentPath + "/" + node.Name;
            if (node.Children == null || node.Children.Count == 0)
            {
                // A leaf missing from the map becomes unchecked. Only leaves are assigned here;
                // inner nodes are only walked through.
                bool newState = map.TryGetValue(currentPath, out bool value) && value;
                if (node.IsChecked != newState)
                    node.IsChecked = newState;
                return;
            }

            foreach (TreeItemViewModel child in node.Children)
                ApplyProjectTreeLeafStates(child, currentPath, map);
        }

        private static void ExpandTreeWhereChecked(TreeItemViewModel node)
        {
            if (node == null) return;
            bool anyChildChecked = false;
            foreach (TreeItemViewModel child in node.Children)
            {
                ExpandTreeWhereChecked(child);
                // Children recurse first, so expansion spreads upward. A child counts if it is
                // checked, indeterminate (null) or already expanded.
                if (child.IsChecked != false || child.IsExpanded)
                    anyChildChecked = true;
            }

            // A node also expands when it is itself checked or indeterminate. Nodes are never
            // collapsed here.
            if (anyChildChecked || node.IsChecked == true || node.IsChecked == null)
                node.IsExpanded = true;
        }

        private void ApplyGlobalApplyProfile(GlobalApplyProfile p)
        {
            if (p == null) return;
            IsFirstTemplateLogicEnabled = p.IsViewTemplateLogicEnabled;
            IsGlobalTitleBlockApplyEnabled = p.IsGlobalTitleBlockApplyEnabled;
            GlobalTitleBlockId = p.GlobalTitleBlockId;
            // An id above zero is matched by id, then by saved name. If neither matches, the
            // stored id is kept as is.
            if (GlobalTitleBlockId > 0)
            {
                TitleBlockInfo titleBlock = AvailableTitleBlocks.FirstOrDefault(x => x.Id == GlobalTitleBlockId) ??
                                            AvailableTitleBlocks.FirstOrDefault(x => string.Equals(x.Name, p.GlobalTitleBlockName, StringComparison.OrdinalIgnoreCase));
                if (titleBlock != null)
                    GlobalTitleBlockId = titleBlock.Id;
            }
            IsDependentViewEnabled = p.IsDependentViewEnabled;
            ApplyMatchlines = p.ApplyMatchlines;
            DrawMatchlineAsDetailLine = p.DrawMatchlineAsDetailLine;
            SelectedMatchlineTagId = p.SelectedMatchlineTagId;
            SelectedMatchlineStyleId = p.SelectedMatchlineStyleId;
            // With no saved tag id, the first available text note type becomes the default. No
            // such default exists for the line style below.
            if (SelectedMatchlineTagId > 0)
            {
                TextNoteTypeInfo tag = AvailableTextNoteTypes.FirstOrDefault(x => x.Id == SelectedMatchlineTagId) ??
                                       AvailableTextNoteTypes.FirstOrDefault(x => string.Equals(x.Name, p.SelectedMatchlineTagName, StringComparison.OrdinalIgnoreCase));
                if (tag != null) SelectedMatchlineTagId = tag.Id;
            }
            else if (AvailableTextNoteTypes.Count > 0) SelectedMatchlineTagId = AvailableTextNoteTypes[0].Id;
            if (SelectedMatchlineStyleId > 0)
            {
                // Line styles are matched on GraphicsStyleId rather than Id.
                LineStyleInfo line = AvailableLineStyles.FirstOrDefault(x => x.GraphicsStyleId == SelectedMatchlineStyleId) ??
                                     AvailableLineStyles.FirstOrDefault(x => string.Equals(x.Name, p.SelectedMatchlineStyleName, StringComparison.OrdinalIgnoreCase));
                if (line != null) SelectedMatchlineStyleId = line.GraphicsStyleId;
            }
            // A value of zero or less falls back to 2 columns and 1 row, and 3 columns stays 3.
            // The backing fields are set directly, so change notice is raised by hand.
            _dependentViewColumnCount = Math.Max(1, p.DependentViewColumnCount > 0 ? p.DependentViewColumnCount : 2);
            _dependentViewRowCount = Math.Max(1, p.DependentViewRowCount > 0 ? p.DependentViewRowCount : 1);
            OnPropertyChanged(nameof(DependentViewColumnCount));
            OnPropertyChanged(nameof(DependentViewRowCount));
            // The table must be rebuilt before saved rows are copied, because the copy indexes
            // DependentViewGroups by position.
            RefreshDependentViewScopeBoxOptions();
            RebuildDependentViewTable();
            if (p.DependentViewGroups == null) return;
            // Only the overlapping count is restored. Extra saved rows are dropped, and extra
            // table rows keep their rebuilt defaults.
            for (int i = 0; i < Math.Min(p.DependentViewGroups.Count, DependentViewGroups.Count); i++)
            {
                var saved = p.DependentViewGroups[i];
                var row = DependentViewGroups[i];
                row.IsEnabled = saved.IsEnabled;
                // A parent that matches neither by id nor by name becomes -1.
                row.ParentScopeBoxId = DependentViewScopeBoxOptions.FirstOrDefault(s => s.Id == saved.ParentScopeBoxId)?.Id
                    ?? DependentViewScopeBoxOptions.FirstOrDefault(s => string.Equals(s.Name, saved.ParentScopeBoxName, StringComparison.OrdinalIgnoreCase))?.Id
                    ?? -1;
                if (saved.ChildScopeBoxes != null)
                {
                    foreach (var savedCell in saved.ChildScopeBoxes)
                    {
                        // Cells are matched by ColumnIndex. A saved cell for a column the rebuilt
                        // row lacks is skipped.
                        DependentViewScopeBoxCell cell = row.Cells.FirstOrDefault(c => c.ColumnIndex == savedCell.ColumnIndex);
                        if (cell == null) continue;
                        // A child scope box that matches neither by id nor by name becomes 0.
                        cell.SelectedScopeBoxId = cell.AvailableScopeBoxes.FirstOrDefault(s => s.Id == savedCell.ScopeBoxId)?.Id
                            ?? cell.AvailableScopeBoxes.FirstOrDefault(s => string.Equals(s.Name, savedCell.ScopeBoxName, StringComparison.OrdinalIgnoreCase))?.Id
                            ?? 0L;
                    }
                }
            }
        }
    }
}
