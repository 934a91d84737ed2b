/*
 * Expands each general-sheet rule whose multiplier is above one into extra child rows placed
 * directly after it in GeneralRules, and keeps those rows in step with the parent. Each child
 * copies the parent's settings, gets sheet and rule numbers shifted by its index, and copies the
 * parent's drafting, schedule and legend selections by name. The file also expands or collapses
 * every node of a tree view, seeds the preview filter choices and six blank filter rows, and picks
 * a metric or imperial scale list from the document's length units. The dependent-view grid is
 * built in code with one column per symbol; its Parent combos draw on an option list that must be
 * refreshed first, and it keeps each earlier row's enabled flag, parent and cell choices by row
 * position and column index.
 */
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns at once while a pass is already running, so a call that re-enters from inside
        /// this method does nothing and cannot expand rows twice.
        /// </summary>
        private void ApplyGeneralSheetMultipliersSafe()
        {
            if (_isApplyingGeneralSheetMultipliers)
                return;

            try
            {
                _isApplyingGeneralSheetMultipliers = true;

                // Both lists are snapshots taken with ToList, because GeneralRules is changed by
                // Remove and Insert while the code walks them.
                var parentRules = GeneralRules
                    .Where(r => !r.IsMultiplierChild)
                    .ToList();

                var oldChildren = GeneralRules
                    .Where(r => r.IsMultiplierChild)
                    .ToList();

                // Old children are keyed as "parentId|index", e.g. "P7|2" for the second copy of
                // parent P7, so the same objects can be reused when the parent is expanded again.
                // Children with a blank parent id are left out, and on a duplicate key the first
                // child wins.
                var oldChildLookup = oldChildren
                    .Where(c => !string.IsNullOrWhiteSpace(c.MultiplierParentId))
                    .GroupBy(c => $"{c.MultiplierParentId}|{c.MultiplierIndex}")
                    .ToDictionary(g => g.Key, g => g.First());

                // Every old child is unsubscribed and removed first. A reused child is subscribed
                // again when it is reinserted, and an unused one is left without the handler.
                foreach (var child in oldChildren)
                {
                    child.PropertyChanged -= Rule_PropertyChanged;
                    GeneralRules.Remove(child);
                }

                foreach (var rule in parentRules)
                {
                    // Clamps the multiplier into 1..MaxGeneralSheetMultiplier, so 0 or -3 becomes
                    // 1, and a value above the maximum becomes the maximum.
                    int multiplier = rule.Multiplier;

                    if (multiplier < 1)
                        multiplier = 1;

                    if (multiplier > MaxGeneralSheetMultiplier)
                        multiplier = MaxGeneralSheetMultiplier;

                    // The clamped value is written back only when clamping changed it, so an
                    // in-range multiplier is never reassigned.
                    if (rule.Multiplier != multiplier)
                    {
                        rule.Multiplier = multiplier;
                    }

                    // Clears the child markers, so a parent always enters the lookup as a plain
                    // rule with index 0 and no parent id.
                    rule.IsMultiplierChild = false;
                    rule.MultiplierIndex = 0;
                    rule.MultiplierParentId = "";

                    if (multiplier <= 1)
                        continue;

                    // The index is read after earlier parents' children have been inserted, so it
                    // reflects the current order. A parent missing from the collection gives -1
                    // and is skipped.
                    int parentIndex = GeneralRules.IndexOf(rule);

                    if (parentIndex < 0)
                        continue;

                    // Copy i goes to parentIndex + i. For example, a multiplier of 3 at index 4
                    // puts copy 1 at 5 and copy 2 at 6, and the parent's own row counts as the
                    // first sheet.
                    for (int i = 1; i < multiplier; i++)
                    {
                        // Built in the same format as the oldChildLookup keys, so a copy with the
                        // same parent and index gets back its earlier object.
                        string childKey = $"{rule.RuleInstanceId}|{i}";

                        if (!oldChildLookup.TryGetValue(childKey, out var child) || child == null)
                        {
                            child = new ViewSheetRule();
                        }

                        SyncMultiplierChild(rule, child, i);
                        // SubscribeGeneralRule removes the handler before adding it, so this call
                        // and the one inside SyncMultiplierChild leave a single subscription.
                        SubscribeGeneralRule(child);

                        GeneralRules.Insert(parentIndex + i, child);
                    }
                }
                // DataGrid expansion change detection:
                // force refresh so virtualized rows redraw/expand from the latest GeneralRules order
                // after parent multiplier changes.
                try
                {
                    // Refreshes both the collection view and the DataGrid's items. Any exception
                    // is swallowed so that a redraw failure cannot abort the multiplier pass.
                    _generalRulesView?.Refresh();
                    dgGeneralRules.Items.Refresh();
                }
                catch
                {
                }

                // Records whether a profile was being applied when the pass ran. The deferred
                // action also checks again when it runs, and skips the preview if either is true.
                bool skipPreviewRefresh = _isApplyingProfile;

                // Background priority queues the preview rebuild behind higher-priority dispatcher
                // work, so it runs only after this method has returned.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (skipPreviewRefresh || _isApplyingProfile)
                        return;

                    RefreshPreviewFromCurrentTreeState(false);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Any failure is reported in a dialog instead of propagating to the caller. The
                // finally block still clears the guard flag.
                TaskDialog.Show(
                    "Talvinia Tools Project Setup",
                    "Multiplier update failed safely:\n" + ex.Message);
            }
            finally
            {
                // Without this reset, an exception would leave the flag set and every later call
                // would return immediately.
                _isApplyingGeneralSheetMultipliers = false;
            }
        }

        /// <summary>
        /// Removing before adding means repeated calls never stack the handler on the same rule. A
        /// null rule is ignored.
        /// </summary>
        private void SubscribeGeneralRule(ViewSheetRule rule)
        {
            if (rule == null)
                return;

            rule.PropertyChanged -= Rule_PropertyChanged;
            rule.PropertyChanged += Rule_PropertyChanged;
        }

        /// <summary>
        /// Unsubscribes the child before copying, so the many property assignments do not reach
        /// Rule_PropertyChanged while the child is half-synced; it is resubscribed at the end. The
        /// offset is the child's copy index.
        /// </summary>
        private void SyncMultiplierChild(ViewSheetRule parent, ViewSheetRule child, int offset)
        {
            if (parent == null || child == null)
                return;

            child.PropertyChanged -= Rule_PropertyChanged;

            child.Use = parent.Use;
            child.Discipline = parent.Discipline;
            child.SubDiscipline = parent.SubDiscipline;
            child.ViewGroup = parent.ViewGroup;

            // Both numbers are shifted by the copy index. For example, "A101" with offset 2
            // becomes "A103".
            child.RuleNumber = IncrementSheetNumber(parent.RuleNumber, offset);
            child.SheetNumberRule = IncrementSheetNumber(parent.SheetNumberRule, offset);

            child.SheetNameRule = parent.SheetNameRule;
            child.ViewNameRule = parent.ViewNameRule;
            child.TitleOnSheetRule = parent.TitleOnSheetRule;

            child.CreateView = parent.CreateView;
            child.CreateSheet = parent.CreateSheet;
            child.PlaceViewOnSheet = parent.PlaceViewOnSheet;
            child.IsGeneralSheet = parent.IsGeneralSheet;

            child.PlanViewType = parent.PlanViewType;
            child.Phase = parent.Phase;
            child.RevitViewType = parent.RevitViewType;

            child.Template2 = parent.Template2;
            child.Template3 = parent.Template3;
            child.ViewTemplate = parent.ViewTemplate;

            child.TitleBlock = parent.TitleBlock;

            child.PlaceView1 = parent.PlaceView1;
            child.PlaceView2 = parent.PlaceView2;

            child.TargetLevel = parent.TargetLevel;

            child.ScopeBox = parent.ScopeBox;
            child.ScopeBoxMode = parent.ScopeBoxMode;

            // Important:
            // Child is expanded visually, so it must not multiply again.
            child.Multiplier = 1;

            // These three values make up the child's lookup key on the next pass: parent
            // RuleInstanceId plus offset.
            child.IsMultiplierChild = true;
            child.MultiplierParentId = parent.RuleInstanceId;
            child.MultiplierIndex = offset;

            // The kind string picks the list of available items used to fill the child's
            // collection if it is still empty.
            CopyPlaceableSelection(
                parent.DraftingViews,
                child.DraftingViews,
                child,
                "Drafting");

            CopyPlaceableSelection(
                parent.Schedules,
                child.Schedules,
                child,
                "Schedule");

            CopyPlaceableSelection(
                parent.Legends,
                child.Legends,
                child,
                "Legend");

            SubscribeGeneralRule(child);
        }

        /// <summary>
        /// If the target list is empty, it is first filled with one entry per available item of the
        /// given kind; any kind other than "Drafting" or "Schedule" uses legends. Then the target's
        /// selection is made to match the source's selected names.
        /// </summary>
        private void CopyPlaceableSelection(
            ObservableCollection<MultiSelectViewInfo> from,
            ObservableCollection<MultiSelectViewInfo> to,
            ViewSheetRule child,
            string kind)
        {
            if (from == null || to == null || child == null)
                return;

            if (to.Count == 0)
            {
                // A reused child already has a filled list, so this branch runs only for a new
                // child or an empty list, and it does not re-read the available items otherwise.
                ObservableCollection<RevitViewInfo> availableItems;

                switch (kind)
                {
                    case "Drafting":
                        availableItems = AvailableDraftingViews;
                        break;

                    case "Schedule":
                        availableItems = AvailableSchedules;
                        break;

                    default:
                        availableItems = AvailableLegends;
                        break;
                }

                foreach (var item in availableItems)
                {
                    to.Add(CreateMultiSelectViewInfo(child, item, kind));
                }
            }

            // Names are compared case-insensitively, and blank or null entries are skipped. For
            // example, "Legend A" selected in the parent selects "legend a" in the child.
            var fromSelectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in from)
            {
                if (item?.IsSelected != true || item.Info == null)
                    continue;

                if (string.IsNullOrWhiteSpace(item.Info.Name))
                    continue;

                fromSelectedNames.Add(item.Info.Name);
            }

            // Target items whose names are not selected in the parent are deselected, so the child
            // ends up with the parent's selection only. Target items with blank names are left as
            // they are.
            foreach (var item in to)
            {
                if (item?.Info == null)
                    continue;

                if (string.IsNullOrWhiteSpace(item.Info.Name))
                    continue;

                bool shouldBeSelected = fromSelectedNames.Contains(item.Info.Name);

                // Assigns only on a real change, which avoids touching items that already match.
                if (item.IsSelected != shouldBeSelected)
                {
                    item.IsSelected = shouldBeSelected;
                }
            }
        }

        /// <summary>
        /// Shifts the trailing digits by the offset and keeps their zero-padded width. "A09" with
        /// offset 2 gives "A11", and "A099" with offset 1 gives "A100". The width can grow: "999"
        /// with offset 1 gives "1000". A blank or null value is returned unchanged.
        /// </summary>
        private string IncrementSheetNumber(string baseNumber, int offset)
        {
            if (string.IsNullOrWhiteSpace(baseNumber))
                return baseNumber;

            // The lazy prefix makes the second group take all the trailing digits, so "A-1009"
            // splits into "A-" and "1009".
            var match = Regex.Match(baseNumber, @"^(.*?)(\d+)$");

            // A value with no trailing digit gets a suffix of offset + 1 instead. For example,
            // "COVER" with offset 1 becomes "COVER-2".
            if (!match.Success)
                return $"{baseNumber}-{offset + 1}";

            string prefix = match.Groups[1].Value;
            string numberPart = match.Groups[2].Value;

            // A run of digits too long for int fails to parse and falls back to the same suffix
            // form.
            if (!int.TryParse(numberPart, out int number))
                return $"{baseNumber}-{offset + 1}";

            return prefix + (number + offset)
                .ToString(new string('0', numberPart.Length));
        }

        /// <summary>
        /// Expands or collapses all nodes in a TreeView deeply (including nested folders/subfolders).
        /// </summary>
        private void ExpandOrCollapseTreeView(System.Windows.Controls.TreeView? treeView, bool expand)
        {
            if (treeView == null)
                return;

            // Forces layout so the top-level containers exist before ContainerFromItem is called.
            // An item whose container has not been generated returns null and is skipped, together
            // with all its descendants.
            treeView.UpdateLayout();

            // Process all top-level items and their nested items recursively.
            foreach (var item in treeView.Items)
            {
                if (treeView.ItemContainerGenerator.ContainerFromItem(item) is System.Windows.Controls.TreeViewItem container)
                {
                    ExpandOrCollapseTreeViewItem(container, expand);
                }
            }
        }

        /// <summary>
        /// Recursively expands or collapses a TreeViewItem and all its descendants.
        /// </summary>
        private void ExpandOrCollapseTreeViewItem(System.Windows.Controls.TreeViewItem? item, bool expand)
        {
            if (item == null)
                return;

            // Sets IsExpanded before UpdateLayout, so that when expanding, the child containers
            // are generated in time for the loop below to find them.
            item.IsExpanded = expand;

            item.UpdateLayout();
            foreach (var child in item.Items)
            {
                if (item.ItemContainerGenerator.ContainerFromItem(child) is System.Windows.Controls.TreeViewItem childContainer)
                {
                    ExpandOrCollapseTreeViewItem(childContainer, expand);
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds the field list, the operator list and the filter rules, so calling
        /// this again discards any filters already entered.
        /// </summary>
        private void InitializePreviewFiltering()
        {
            // Populate field options
            PreviewFilterFields.Clear();
            // Each option pairs a shown label with a PropertyName string. These strings are not
            // checked here and must match the names the filter logic uses.
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Sheet No.", PropertyName = "SheetNumber" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Sheet Name", PropertyName = "SheetName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "View Name", PropertyName = "ViewName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Level", PropertyName = "LevelDisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Discipline", PropertyName = "DisciplineDisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Status", PropertyName = "Status" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Title Block", PropertyName = "TitleBlockDisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Scope Box", PropertyName = "ScopeBoxDisplayName" });

            // As written, the label "View Template 4" maps to SecondTemplateDisplayName, and "1st
            // Template" and "Final Template" have their own properties.
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "1st Template", PropertyName = "FirstTemplateDisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "View Template 2", PropertyName = "Template2DisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "View Template 3", PropertyName = "Template3DisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "View Template 4", PropertyName = "SecondTemplateDisplayName" });
            PreviewFilterFields.Add(new PreviewFilterFieldOption { DisplayName = "Final Template", PropertyName = "FinalTemplateDisplayName" });

            // Populate operator options
            PreviewFilterOperators.Clear();
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "contains", OperatorKey = "Contains" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "does not contain", OperatorKey = "DoesNotContain" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "equals", OperatorKey = "Equals" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "does not equal", OperatorKey = "DoesNotEqual" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "begins with", OperatorKey = "BeginsWith" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "ends with", OperatorKey = "EndsWith" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "is empty", OperatorKey = "IsEmpty" });
            PreviewFilterOperators.Add(new PreviewFilterOperatorOption { DisplayName = "is not empty", OperatorKey = "IsNotEmpty" });

            // Initialize filter rules (6 rows by default)
            PreviewFilteringSettings.FilterRules.Clear();
            // The "Contains" operator was added just above, so the lookup finds it. Each of the
            // six rows starts with that operator and no field selected.
            var defaultOperator = PreviewFilterOperators.FirstOrDefault(o => o.OperatorKey == "Contains");
            
            for (int i = 0; i < 6; i++)
            {
                PreviewFilteringSettings.FilterRules.Add(new PreviewFilterRule
                {
                    SelectedOperator = defaultOperator
                });
            }
        }

        /// <summary>
        /// Clears the list, then loads the metric or imperial set. Each loader also clears the list
        /// itself, so either one can be called on its own.
        /// </summary>
        private void LoadProjectScaleOptions()
        {
            CommonScales.Clear();

            if (IsMetricProject())
            {
                LoadMetricProjectScales();
                return;
            }

            LoadImperialProjectScales();
        }

        private void LoadMetricProjectScales()
        {
            CommonScales.Clear();

            // The "Custom..." entry, with Value 0 and IsCustom true, is always first in the list.
            CommonScales.Add(new ScaleItem { Value = 0, DisplayName = "Custom...", IsCustom = true });

            // Value is the scale denominator. For example, 50 is shown as "1 : 50".
            int[] metricScales =
            {
                1, 2, 5, 10, 20, 25, 50, 100, 200, 500, 1000, 2000, 5000
            };

            foreach (var scale in metricScales)
            {
                CommonScales.Add(new ScaleItem
                {
                    Value = scale,
                    DisplayName = $"1 : {scale}",
                    IsCustom = false
                });
            }
        }

        private void LoadImperialProjectScales()
        {
            CommonScales.Clear();
            CommonScales.Add(new ScaleItem { Value = 0, DisplayName = "Custom...", IsCustom = true });

            // Value is the real-to-drawn ratio. For 1/4" = 1'-0", 12 in divided by 0.25 in gives
            // 48; for 1" = 10'-0", it gives 120. Items are added in the listed order, not sorted
            // by value.
            var imperialScales = new List<ScaleItem>
            {
                new ScaleItem { Value = 1,     DisplayName = "12\" = 1'-0\"" },
                new ScaleItem { Value = 2,     DisplayName = "6\" = 1'-0\"" },
                new ScaleItem { Value = 4,     DisplayName = "3\" = 1'-0\"" },
                new ScaleItem { Value = 8,     DisplayName = "1 1/2\" = 1'-0\"" },
                new ScaleItem { Value = 12,    DisplayName = "1\" = 1'-0\"" },
                new ScaleItem { Value = 16,    DisplayName = "3/4\" = 1'-0\"" },
                new ScaleItem { Value = 24,    DisplayName = "1/2\" = 1'-0\"" },
                new ScaleItem { Value = 32,    DisplayName = "3/8\" = 1'-0\"" },
                new ScaleItem { Value = 48,    DisplayName = "1/4\" = 1'-0\"" },
                new ScaleItem { Value = 64,    DisplayName = "3/16\" = 1'-0\"" },
                new ScaleItem { Value = 96,    DisplayName = "1/8\" = 1'-0\"" },
                new ScaleItem { Value = 128,   DisplayName = "3/32\" = 1'-0\"" },
                new ScaleItem { Value = 192,   DisplayName = "1/16\" = 1'-0\"" },
                new ScaleItem { Value = 384,   DisplayName = "1/32\" = 1'-0\"" },
                new ScaleItem { Value = 768,   DisplayName = "1/64\" = 1'-0\"" },
                new ScaleItem { Value = 120,   DisplayName = "1\" = 10'-0\"" },
                new ScaleItem { Value = 240,   DisplayName = "1\" = 20'-0\"" },
                new ScaleItem { Value = 360,   DisplayName = "1\" = 30'-0\"" },
                new ScaleItem { Value = 480,   DisplayName = "1\" = 40'-0\"" },
                new ScaleItem { Value = 600,   DisplayName = "1\" = 50'-0\"" },
                new ScaleItem { Value = 720,   DisplayName = "1\" = 60'-0\"" },
                new ScaleItem { Value = 1200,  DisplayName = "1\" = 100'-0\"" }
            };

            foreach (var scale in imperialScales)
            {
                // Sets IsCustom to false explicitly, so only the first entry is marked as custom.
                scale.IsCustom = false;
                CommonScales.Add(scale);
            }
        }

        /// <summary>
        /// Defaults to metric when the units are null, the length format is null, the unit id is
        /// not recognised, or reading them throws.
        /// </summary>
        private bool IsMetricProject()
        {
            try
            {
                var units = _doc.GetUnits();

                if (units == null)
                    return true;

                var format = units.GetFormatOptions(SpecTypeId.Length);

                if (format == null)
                    return true;

                // The unit type id is lowercased and searched for substrings. Metric words are
                // checked first, and "meter" also matches "millimeter" and "centimeter".
                string unitTypeId = format.GetUnitTypeId().TypeId.ToLowerInvariant();

                if (unitTypeId.Contains("millimeters") ||
                    unitTypeId.Contains("millimeter") ||
                    unitTypeId.Contains("meters") ||
                    unitTypeId.Contains("meter") ||
                    unitTypeId.Contains("centimeters") ||
                    unitTypeId.Contains("centimeter"))
                {
                    return true;
                }

                // Returns false only when the id contains one of these imperial words and none of
                // the metric words above.
                if (unitTypeId.Contains("feet") ||
                    unitTypeId.Contains("foot") ||
                    unitTypeId.Contains("inches") ||
                    unitTypeId.Contains("inch"))
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }
        
        /// <summary>
        /// The option list is refreshed before the rebuild, so the new Parent combos, which bind to
        /// it, show the current scope boxes.
        /// </summary>
        private void InitializeDependentViewTable()
        {
            RefreshDependentViewScopeBoxOptions();
            RebuildDependentViewTable();
        }

        private void RefreshDependentViewScopeBoxOptions()
        {
            DependentViewScopeBoxOptions.Clear();

            // A sentinel entry with Id -1 stands for no parent scope box. Only real entries with
            // non-null Info and Id > 0 are added after it, so -1 cannot clash with them.
            DependentViewScopeBoxOptions.Add(new ScopeBoxInfo
            {
                Id = -1,
                Name = "(None - Full Extent)",
                CustomName = "(None - Full Extent)",
                ScopeBoxCode = "",
                Scale = 100
            });

            foreach (var sb in LevelAvailableScopeBoxes)
            {
                if (sb.Info != null && sb.Info.Id > 0)
                    DependentViewScopeBoxOptions.Add(sb.Info);
            }
        }

        /// <summary>
        /// Does nothing until the grid control exists. Otherwise it replaces every column and row,
        /// keeping earlier choices where the row and column still exist.
        /// </summary>
        private void RebuildDependentViewTable()
        {
            if (dgDependentViewGroups == null)
                return;

            int columnCount = DependentViewColumnCount;
            int rowCount = DependentViewRowCount;

            // Save current selections before rebuilding
            var oldGroups = DependentViewGroups.ToList();

            // Remove old columns
            dgDependentViewGroups.Columns.Clear();

            // Add Options column
            var colOptions = new DataGridCheckBoxColumn
            {
                Header = "Options",
                Binding = new Binding("IsEnabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(55)
            };
            dgDependentViewGroups.Columns.Add(colOptions);

            // Column for Parent Scope Box
            var parentColumn = new DataGridTemplateColumn
            {
                Header = "Parent",
                Width = new DataGridLength(150, DataGridLengthUnitType.Pixel)
            };

            var parentComboFactory = new FrameworkElementFactory(typeof(ComboBox));
            // Each row's DataContext is a DependentViewGroupRow, so the Parent combo reaches the
            // option list through the enclosing Window's DataContext instead.
            parentComboFactory.SetBinding(ComboBox.ItemsSourceProperty,
                new Binding("DataContext.DependentViewScopeBoxOptions") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1) });
            parentComboFactory.SetValue(ComboBox.DisplayMemberPathProperty, "Name");
            // Selecting by Id writes the integer into ParentScopeBoxId, and a value of -1 selects
            // the sentinel entry.
            parentComboFactory.SetValue(ComboBox.SelectedValuePathProperty, "Id");
            parentComboFactory.SetBinding(ComboBox.SelectedValueProperty,
                new Binding("ParentScopeBoxId") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            parentComboFactory.SetValue(ComboBox.BorderThicknessProperty, new Thickness(0));
            parentComboFactory.SetValue(ComboBox.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            parentColumn.CellTemplate = new DataTemplate { VisualTree = parentComboFactory };
            dgDependentViewGroups.Columns.Add(parentColumn);

            // Add SYMBOL columns (dynamic)
            for (int col = 1; col <= columnCount; col++)
            {
                // Columns are numbered from 1 but cells from 0, so column S3 binds to Cells[2].
                // This relies on the cells being added in column order below.
                var dataGridCol = new DataGridTemplateColumn
                {
                    Header = $"S{col}",
                    Width = new DataGridLength(130, DataGridLengthUnitType.Pixel)
                };

                var comboFactory = new FrameworkElementFactory(typeof(ComboBox));
                // Unlike the shared Parent list, each symbol cell binds to its own
                // AvailableScopeBoxes collection.
                comboFactory.SetBinding(ComboBox.ItemsSourceProperty,
                    new Binding($"Cells[{col - 1}].AvailableScopeBoxes"));
                comboFactory.SetValue(ComboBox.DisplayMemberPathProperty, "Name");
                comboFactory.SetValue(ComboBox.SelectedValuePathProperty, "Id");
                comboFactory.SetBinding(ComboBox.SelectedValueProperty,
                    new Binding($"Cells[{col - 1}].SelectedScopeBoxId") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                comboFactory.SetValue(ComboBox.BorderThicknessProperty, new Thickness(0));
                comboFactory.SetValue(ComboBox.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
                dataGridCol.CellTemplate = new DataTemplate { VisualTree = comboFactory };
                dgDependentViewGroups.Columns.Add(dataGridCol);
            }

            // Rebuild DependentViewGroups
            DependentViewGroups.Clear();
            // This list has no "(None)" sentinel, so the symbol cells offer only real scope boxes.
            var allSbInfos = LevelAvailableScopeBoxes
                .Where(sb => sb.Info != null && sb.Info.Id > 0)
                .Select(sb => sb.Info)
                .ToList();

            // New rows are matched to old rows by position. Rows beyond the old count start
            // enabled with empty choices, and lowering the row count drops the extra old rows.
            for (int r = 0; r < rowCount; r++)
            {
                var group = new DependentViewGroupRow
                {
                    RowIndex = r,
                    IsEnabled = true
                };

                // Restore old ParentScopeBoxId if available
                if (r < oldGroups.Count)
                {
                    group.IsEnabled = oldGroups[r].IsEnabled;
                    group.ParentScopeBoxId = oldGroups[r].ParentScopeBoxId;
                }

                for (int col = 1; col <= columnCount; col++)
                {
                    // Each cell gets a new collection over the same ScopeBoxInfo objects, so
                    // adding or removing items in one cell's list does not affect the others.
                    var cell = new DependentViewScopeBoxCell
                    {
                        ColumnIndex = col,
                        AvailableScopeBoxes = new ObservableCollection<ScopeBoxInfo>(allSbInfos)
                    };

                    // Restore old selection if available
                    if (r < oldGroups.Count)
                    {
                        // Old cells are matched by ColumnIndex. Lowering the column count drops
                        // the higher columns' selections, and a restored id is not checked against
                        // the current list.
                        var oldCell = oldGroups[r].Cells.FirstOrDefault(c => c.ColumnIndex == col);
                        if (oldCell != null)
                        {
                            cell.SelectedScopeBoxId = oldCell.SelectedScopeBoxId;
                        }
                    }

                    group.Cells.Add(cell);
                }

                DependentViewGroups.Add(group);
            }

            // ItemsSource is set after the columns and rows are rebuilt, so the grid binds to the
            // finished collection.
            dgDependentViewGroups.ItemsSource = DependentViewGroups;
        }
    }
}
