/*
 * Builds the setup tree from the active tree config and turns tree check changes into rule rows in
 * the level, project or general lists. It also resolves each rule's view family type and drives
 * the preview grid's sorting and filtering. LoadTree wires every node to OnTreeCheckStateChanged.
 * Checking a category leaf moves or creates that category's rule in the list its config RuleType
 * picks, then queues a logic table rebuild and a preview refresh on the dispatcher.
 * ApplyTreeConfigToRulesAndPreview re-syncs all rules with the config. On the preview side, the
 * sort fields and rules are filled first, then the shared collection view gets PreviewItemFilter
 * and the sort built from those rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;
using System.Windows;
using System.Windows.Data;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Sets each item's IsSelected from a comma-separated list of names in a config value,
        /// matched case-insensitively. A blank value or "NA" clears every selection. For example,
        /// "Legend A, legend b" selects items named "Legend A" and "Legend B" and deselects all
        /// others. A null collection is ignored, and items that are null or have no Info keep their
        /// current state.
        /// </summary>
        private static void ApplyMultiSelectFromConfig(System.Collections.ObjectModel.ObservableCollection<MultiSelectViewInfo>? items, string configValue)
        {
            if (items == null)
            {
                return;
            }

            // Only the exact uppercase "NA" counts as clearing; any other spelling is parsed as a
            // name.
            bool clearSelection = string.IsNullOrWhiteSpace(configValue) || configValue == "NA";
            // Trimming and RemoveEmptyEntries turn "A,,B " into {A, B}, and the set collapses
            // duplicate names.
            var selectedNames = clearSelection
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(
                    configValue
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Trim()),
                    StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
            {
                if (item?.Info != null)
                {
                    // This both sets and clears, so items not named in the config end up
                    // unselected.
                    item.IsSelected = !clearSelection && selectedNames.Contains(item.Info.Name);
                }
            }
        }

        /// <summary>
        /// Re-syncs existing rules with the active config and refreshes each rule's filtered
        /// template options. Only then does it refresh the three grid views, so they show the
        /// updated options. The preview is rebuilt last so it reads the updated rules.
        /// </summary>
        private void ApplyTreeConfigToRulesAndPreview()
        {
            UpdateExistingRulesFromConfig();

            foreach (var r in LevelRules.Concat(ProjectRules).Concat(GeneralRules))
            {
                UpdateRuleFilteredTemplates(r);
            }

            // Views that have not been created yet are skipped.
            _levelRulesView?.Refresh();
            _projectRulesView?.Refresh();
            _generalRulesView?.Refresh();

            // Auto-populate first template logic tables
            RebuildFirstTemplateLogicTables();

            // The preview is rebuilt without switching to its tab, so applying a config leaves the
            // user on the current tab.
            RefreshPreviewFromCurrentTreeState(switchToPreviewTab: false);
        }
        
        /// <summary>
        /// Builds a three-level tree: a fixed "Project Setup" root, one node per distinct
        /// discipline in the config rules, and under each one a leaf per rule name for that
        /// discipline. For example, rules (A, Walls), (A, Floors) and (M, Ducts) give A with Walls
        /// and Floors, and M with Ducts. Every node subscribes to OnTreeCheckStateChanged.
        /// </summary>
        private void LoadTree()
        {
            var root = new TreeItemViewModel("Project Setup");
            root.CheckStateChanged += OnTreeCheckStateChanged;
            
            var disciplines = ActiveTreeConfig.Rules
                .Select(r => r.Discipline)
                .Distinct()
                .ToList();
                
            foreach (var discipline in disciplines)
            {
                var discNode = new TreeItemViewModel(discipline, root);
                discNode.CheckStateChanged += OnTreeCheckStateChanged;
                
                // Names are not deduplicated, so two rules with the same discipline and name give
                // two sibling leaves.
                var categories = ActiveTreeConfig.Rules
                    .Where(r => r.Discipline == discipline)
                    .Select(r => r.Name)
                    .ToList();
                    
                foreach (var cat in categories)
                {
                    var catNode = new TreeItemViewModel(cat, discNode);
                    catNode.CheckStateChanged += OnTreeCheckStateChanged;
                    discNode.Children.Add(catNode);
                }
                
                root.Children.Add(discNode);
            }

            // The TreeView binds to a collection of roots, so the single root is wrapped in a
            // one-element list.
            _treeRoot = new System.Collections.Generic.List<TreeItemViewModel> { root };
            tvProjectSetup.ItemsSource = _treeRoot;
        }
        
        /// <summary>
        /// Refreshes the three rule views so checkbox visibility and template options follow the
        /// tree. For a newly checked category leaf, it then makes sure an enabled rule row for that
        /// category exists in the right list. Last, it queues a logic table rebuild and a preview
        /// refresh. While _suppressTreeCheckSideEffects is set, it returns before doing anything.
        /// </summary>
        private void OnTreeCheckStateChanged(object? sender, System.EventArgs e)
        {
            if (_suppressTreeCheckSideEffects) return;

            // Refresh all views so checkbox visibility & template options update immediately
            _levelRulesView.Refresh();
            _projectRulesView.Refresh();
            _generalRulesView.Refresh();

            // Acts only on checked leaves whose parent is a discipline node. Unchecking a leaf
            // leaves its rule row in place; only the view refresh and the queued rebuild run.
            if (sender is TreeItemViewModel leaf && leaf.IsChecked == true
                && leaf.Children.Count == 0
                && leaf.Parent != null
                && leaf.Parent.Name != "Project Setup")
            {
                string discipline = leaf.Parent.Name;
                string category = leaf.Name;
                var categoryDisplay = ViewGroupNaming.CategoryName(category);

                // The config row is matched by discipline and name. If none matches, ruleConfig is
                // null, both RuleType tests are false, and the rule goes to LevelRules.
                var ruleConfig = ActiveTreeConfig.Rules
                    .FirstOrDefault(r => r.Discipline == discipline && r.Name == category);

                bool isGeneralSheetRule = string.Equals(ruleConfig?.RuleType, "General Sheet", System.StringComparison.OrdinalIgnoreCase);
                bool isProjectRule = string.Equals(ruleConfig?.RuleType, "Per Project", System.StringComparison.OrdinalIgnoreCase);
                
                // RuleType "General Sheet" picks GeneralRules and "Per Project" picks
                // ProjectRules, ignoring case. Anything else, including null, picks LevelRules.
                var activeCollection = isGeneralSheetRule ? GeneralRules : (isProjectRule ? ProjectRules : LevelRules);
                
                // Only the flag for the chosen list type is set; the flags for the other types are
                // left as they are.
                if (isGeneralSheetRule)
                {
                    GlobalRules.UseGeneralRules = true;
                }
                else if (isProjectRule)
                {
                    GlobalRules.UseProjectRules = true;
                }
                else
                {
                    GlobalRules.UseLevelRules = true;
                }
                
                // A rule belongs to this config row when the row is the one its view group and
                // discipline resolve to. Placeholder rows belong to no config row.
                bool OwnsRule(ViewSheetRule r) => ruleConfig != null && !IsPlaceholderRow(r)
                    && ViewGroupNaming.FindRuleConfig(ActiveTreeConfig.Rules, r.ViewGroup, r.Discipline) == ruleConfig;
                
                if (isGeneralSheetRule)
                {
                    // A category's config row decides which list its rule lives in. A rule of
                    // this row left in another list is moved here, so the lookup below finds it
                    // and the rule never sits in two lists.
                    MoveMatchingRule(LevelRules, GeneralRules, OwnsRule);
                    MoveMatchingRule(ProjectRules, GeneralRules, OwnsRule);
                }
                else if (isProjectRule)
                {
                    MoveMatchingRule(LevelRules, ProjectRules, OwnsRule);
                    MoveMatchingRule(GeneralRules, ProjectRules, OwnsRule);
                }
                else
                {
                    MoveMatchingRule(ProjectRules, LevelRules, OwnsRule);
                    MoveMatchingRule(GeneralRules, LevelRules, OwnsRule);
                }

                // Finds the row this config row owns. When ruleConfig is null, OwnsRule is always
                // false, so a placeholder row is filled instead.
                var existingRule = activeCollection.FirstOrDefault(OwnsRule);

                if (existingRule != null)
                {
                    // A rule whose ViewGroup still has the legacy prefixed form for this
                    // discipline and category is renamed to the plain category name before it is
                    // enabled.
                    if (ViewGroupNaming.IsLegacyPrefixed(existingRule.ViewGroup, discipline, category))
                        existingRule.ViewGroup = categoryDisplay;
                    existingRule.Use = true;
                }
                else
                {
                    // The list's existing placeholder row is reused; a new row is made only when
                    // the list has none.
                    var placeholder = activeCollection.FirstOrDefault(r => IsPlaceholderRow(r));
                    if (placeholder == null)
                    {
                        placeholder = new ViewSheetRule 
                        { 
                            Use = false, 
                            Status = "Ready",
                            IsGeneralSheet = isGeneralSheetRule
                        };
                        InitializeMultiSelectLists(placeholder);

                        if (activeCollection.Count > 0 && IsPlaceholderRow(activeCollection.Last()))
                            activeCollection.Insert(activeCollection.Count - 1, placeholder);
                        else
                            activeCollection.Add(placeholder);
                    }
                    
                    if (placeholder != null)
                    {
                        placeholder.ViewGroup = categoryDisplay;
                        
                        if (ruleConfig != null)
                        {
                            // Copies the config row's DValue, HashValue and TypeValue into the
                            // rule's Discipline, RuleNumber and SubDiscipline.
                            placeholder.Discipline = ruleConfig.DValue;
                            placeholder.RuleNumber = ruleConfig.HashValue;
                            placeholder.SubDiscipline = ruleConfig.TypeValue;
                            
                            // A category containing "Ceiling" (case-sensitive) gets a ceiling
                            // plan. Every other category, including 3D or site ones, gets
                            // FloorPlan.
                            if (category.Contains("Ceiling")) 
                                placeholder.PlanViewType = PlanViewType.CeilingPlan;
                            else 
                                placeholder.PlanViewType = PlanViewType.FloorPlan;
                                
                            if (isGeneralSheetRule)
                            {
                                // General sheet rows take their sheet number rule from the
                                // Discipline just copied, so this must come after that assignment.
                                placeholder.SheetNumberRule = placeholder.Discipline;
                            }
                            
                            placeholder.RevitViewType = FindViewFamilyType(
                                ruleConfig.ViewType, category, discipline);
                            // Template names must match exactly, with case. A name missing from
                            // AvailableViewTemplates sets the template to null, while "NA" or a
                            // blank value keeps the current one.
                            if (ruleConfig.Template2 != "NA" && !string.IsNullOrWhiteSpace(ruleConfig.Template2))
                            {
                                placeholder.Template2 = AvailableViewTemplates.FirstOrDefault(t => t.Name == ruleConfig.Template2);
                            }

                            if (ruleConfig.Template3 != "NA" && !string.IsNullOrWhiteSpace(ruleConfig.Template3))
                            {
                                placeholder.Template3 = AvailableViewTemplates.FirstOrDefault(t => t.Name == ruleConfig.Template3);
                            }
                            
                            if (ruleConfig.FinalTemplate != "NA" && !string.IsNullOrWhiteSpace(ruleConfig.FinalTemplate))
                            {
                                placeholder.ViewTemplate = AvailableViewTemplates.FirstOrDefault(t => t.Name == ruleConfig.FinalTemplate);
                            }

                            // Auto-map multi-selects from config
                            // DraftingView
                            if (ruleConfig.DraftingView != "NA" && !string.IsNullOrWhiteSpace(ruleConfig.DraftingView))
                            {
                                // This only adds selections: items already selected stay selected.
                                // Names match with case here, unlike in
                                // ApplyMultiSelectFromConfig.
                                var draftingViewNames = ruleConfig.DraftingView.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
                                foreach (var dv in placeholder.DraftingViews)
                                {
                                    if (draftingViewNames.Contains(dv.Info.Name))
                                    {
                                        dv.IsSelected = true;
                                    }
                                }
                            }

                            // Schedule
                            if (ruleConfig.Schedule != "NA" && !string.IsNullOrWhiteSpace(ruleConfig.Schedule))
                            {
                                // Schedules follow the same add-only, case-sensitive matching as
                                // drafting views.
                                var scheduleNames = ruleConfig.Schedule.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
                                foreach (var s in placeholder.Schedules)
                                {
                                    if (scheduleNames.Contains(s.Info.Name))
                                    {
                                        s.IsSelected = true;
                                    }
                                }
                            }

                            // Legend
                            if (ruleConfig.Legend != "NA" && !string.IsNullOrWhiteSpace(ruleConfig.Legend))
                            {
                                // Legends follow the same add-only, case-sensitive matching as
                                // drafting views.
                                var legendNames = ruleConfig.Legend.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
                                foreach (var l in placeholder.Legends)
                                {
                                    if (legendNames.Contains(l.Info.Name))
                                    {
                                        l.IsSelected = true;
                                    }
                                }
                            }
                        }
                        
                        // Set for both reused and new rows, because a reused placeholder may carry
                        // another list type's flag.
                        placeholder.IsGeneralSheet = isGeneralSheetRule;
                        placeholder.Use = true;
                        // Runs after the row is filled and marked Use, on the same list the row
                        // lives in.
                        EnsurePlaceholderRow(activeCollection);
                    }
                }
            }
            
            // Always rebuild logic tables for level rules (covers both fresh build & updates)
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Runs at Background priority after the handler returns, so it sees every rule
                // change made above. Each check change queues its own rebuild.
                RebuildFirstTemplateLogicTables();
                RefreshPreviewFromCurrentTreeState(switchToPreviewTab: false);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Picks a view family type for a rule. The target is the configured type, unless that is
        /// blank or "NA" in any case; then the category is used. The search order is: an exact name
        /// match; if no name contains the target, a ViewFamily containing the target with spaces
        /// removed, then fallbacks based on the category; otherwise, a name match preferring the
        /// discipline. Returns null when no types are loaded or nothing matches.
        /// </summary>
        private ViewFamilyTypeInfo? FindViewFamilyType(string configuredType, string category, string discipline)
        {
            if (AvailableViewTypes == null || AvailableViewTypes.Count == 0)
                return null;

            var target = (!string.IsNullOrWhiteSpace(configuredType) && !configuredType.Equals("NA", System.StringComparison.OrdinalIgnoreCase))
                ? configuredType.Trim()
                : (category ?? "").Trim();

            if (string.IsNullOrWhiteSpace(target))
                return null;

            var exact = AvailableViewTypes.FirstOrDefault(v =>
                v.Name != null && v.Name.Equals(target, System.StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;

            var containsMatches = AvailableViewTypes.Where(v =>
                v.Name != null && v.Name.IndexOf(target, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (containsMatches.Count == 0)
            {
                // For example, "Ceiling Plan" becomes "CeilingPlan", which can match a ViewFamily
                // of that name.
                string compact = target.Replace(" ", "");
                var viewFamilyMatch = AvailableViewTypes.FirstOrDefault(v =>
                    !string.IsNullOrWhiteSpace(v.ViewFamily) && v.ViewFamily.IndexOf(compact, System.StringComparison.OrdinalIgnoreCase) >= 0);
                if (viewFamilyMatch != null)
                    return viewFamilyMatch;

                string cat = (category ?? "").Trim();
                
                // 3D project categories get the first family whose ViewFamily contains "Three".
                // Other project, level-based or site categories get the first FloorPlan or
                // StructuralPlan family.
                if (IsProjectBasedCategory(cat) && cat.IndexOf("3d", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return AvailableViewTypes.FirstOrDefault(v =>
                        v.ViewFamily != null && v.ViewFamily.IndexOf("Three", System.StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else if (IsProjectBasedCategory(cat) || IsLevelBasedCategory(cat) || cat.IndexOf("site", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return AvailableViewTypes.FirstOrDefault(v =>
                        v.ViewFamily != null && (v.ViewFamily.Equals("FloorPlan", System.StringComparison.OrdinalIgnoreCase) ||
                        v.ViewFamily.Equals("StructuralPlan", System.StringComparison.OrdinalIgnoreCase)));
                }

                return null;
            }

            if (!string.IsNullOrWhiteSpace(discipline))
            {
                // Name is known to be non-null here, because containsMatches keeps only named
                // types.
                var disciplineMatch = containsMatches.FirstOrDefault(v =>
                    v.Name.StartsWith(discipline, System.StringComparison.OrdinalIgnoreCase)
                    && v.Name.EndsWith(target, System.StringComparison.OrdinalIgnoreCase));
                if (disciplineMatch != null)
                    return disciplineMatch;
            }

            // Without a discipline match, the shortest containing name wins. For target "Floor
            // Plan", "A Floor Plan" (12 characters) beats "Floor Plan - Detail" (19).
            return containsMatches.OrderBy(v => v.Name.Length).FirstOrDefault();
        }

        /// <summary>
        /// Wraps PreviewItems in its default collection view, then attaches the filter and the sort
        /// built from the current sort rules. The grid is bound only if it already exists. The
        /// default view is shared by every binding to PreviewItems, so they all see the same filter
        /// and sort.
        /// </summary>
        private void InitializePreviewItemsView()
        {
            PreviewItemsView = CollectionViewSource.GetDefaultView(PreviewItems);
            PreviewItemsView.Filter = PreviewItemFilter;
            ApplyDefaultPreviewSort();
            if (dgPreview != null)
                dgPreview.ItemsSource = PreviewItemsView;
        }

        /// <summary>
        /// Fills the sort field choices and resets the sort settings to four rules: sheet number
        /// ascending first, then three rules left at their defaults. ApplyDefaultPreviewSort skips
        /// those three while they have no field selected.
        /// </summary>
        private void InitializePreviewSorting()
        {
            PreviewSortFields.Clear();
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Sheet No.", PropertyName = "SheetNumber" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Sheet Name", PropertyName = "SheetName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "View Name", PropertyName = "ViewName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Level", PropertyName = "LevelDisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Discipline", PropertyName = "DisciplineDisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Status", PropertyName = "Status" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Title Block", PropertyName = "TitleBlockDisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Scope Box", PropertyName = "ScopeBoxDisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "1st Template", PropertyName = "FirstTemplateDisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "View Template 2", PropertyName = "Template2DisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "View Template 3", PropertyName = "Template3DisplayName" });
            // The "View Template 4" label sorts by SecondTemplateDisplayName. Each PropertyName is
            // used as a SortDescription path and as a key in GetPreviewFilterValue, so it must
            // name a PreviewItem property.
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "View Template 4", PropertyName = "SecondTemplateDisplayName" });
            PreviewSortFields.Add(new PreviewSortFieldOption { DisplayName = "Final Template", PropertyName = "FinalTemplateDisplayName" });

            PreviewSortingSettings.SortRules.Clear();
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule
            {
                SelectedField = PreviewSortFields.First(f => f.PropertyName == "SheetNumber"),
                IsAscending = true
            });
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule());
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule());
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule());
            PreviewSortingSettings.ItemizeEveryInstance = true;
        }

        /// <summary>
        /// Rebuilds the sort and group descriptions from SortRules inside DeferRefresh, so the view
        /// re-sorts once at the end rather than after each added description. A rule with
        /// ShowHeader also groups by its property, in the same order as the sorting. If no rule has
        /// a field, the view sorts by sheet number ascending.
        /// </summary>
        private void ApplyDefaultPreviewSort()
        {
            if (PreviewItemsView == null) return;
            using (PreviewItemsView.DeferRefresh())
            {
                PreviewItemsView.SortDescriptions.Clear();
                PreviewItemsView.GroupDescriptions.Clear();
                foreach (var rule in PreviewSortingSettings.SortRules)
                {
                    if (rule?.SelectedField == null || string.IsNullOrWhiteSpace(rule.SelectedField.PropertyName)) continue;
                    var direction = rule.IsAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
                    PreviewItemsView.SortDescriptions.Add(new SortDescription(rule.SelectedField.PropertyName, direction));
                    if (rule.ShowHeader)
                        PreviewItemsView.GroupDescriptions.Add(new PropertyGroupDescription(rule.SelectedField.PropertyName));
                }
                if (!PreviewItemsView.SortDescriptions.Any())
                    PreviewItemsView.SortDescriptions.Add(new SortDescription("SheetNumber", ListSortDirection.Ascending));
            }
        }

        /// <summary>
        /// An item is shown only if it passes the global search, every column filter and every
        /// complete filter rule, all combined with AND. Objects that are not PreviewItem are
        /// hidden.
        /// </summary>
        private bool PreviewItemFilter(object obj)
        {
            if (obj is not PreviewItem item) return false;
            if (!string.IsNullOrWhiteSpace(PreviewGlobalSearchFilter)
                && !PreviewItemMatchesSearch(item, PreviewGlobalSearchFilter)) return false;
            // The template column filter is checked against all five template names joined with
            // spaces. Discipline has no column filter; it is reached only through global search
            // and filter rules.
            if (!MatchesFilter(item.SheetNumber, PreviewSheetNoFilter) || !MatchesFilter(item.SheetName, PreviewSheetNameFilter)
                || !MatchesFilter(item.ViewName, PreviewViewNameFilter) || !MatchesFilter(item.LevelDisplayName, PreviewLevelFilter)
                || !MatchesFilter(item.Status, PreviewStatusFilter) || !MatchesFilter(item.TitleBlockDisplayName, PreviewTitleBlockFilter)
                || !MatchesFilter(item.ScopeBoxDisplayName, PreviewScopeBoxFilter)
                || !MatchesFilter(string.Join(" ", item.FirstTemplateDisplayName, item.Template2DisplayName, item.Template3DisplayName,
                    item.SecondTemplateDisplayName, item.FinalTemplateDisplayName), PreviewTemplateFilter)) return false;
            foreach (var rule in PreviewFilteringSettings.FilterRules)
            {
                if (rule == null || rule.SelectedField == null || string.IsNullOrWhiteSpace(rule.SelectedField.PropertyName)) continue;
                if (!EvaluatePreviewFilterRule(item, rule)) return false;
            }
            return true;
        }

        /// <summary>
        /// A missing operator means Contains, and an unknown key passes every item. With an empty
        /// filter value, Contains, BeginsWith, EndsWith and DoesNotContain all pass, while Equals
        /// matches only empty values. For example, "A101" with BeginsWith "a1" passes.
        /// </summary>
        private bool EvaluatePreviewFilterRule(PreviewItem item, PreviewFilterRule rule)
        {
            string value = GetPreviewFilterValue(item, rule.SelectedField?.PropertyName);
            string filterValue = rule.Value ?? "";
            string op = rule.SelectedOperator?.OperatorKey ?? "Contains";
            return op switch
            {
                "Contains" => (value ?? "").IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) >= 0,
                "DoesNotContain" => string.IsNullOrEmpty(filterValue) || (value ?? "").IndexOf(filterValue, StringComparison.OrdinalIgnoreCase) < 0,
                "Equals" => string.Equals(value, filterValue, StringComparison.OrdinalIgnoreCase),
                "DoesNotEqual" => !string.Equals(value, filterValue, StringComparison.OrdinalIgnoreCase),
                "BeginsWith" => (value ?? "").StartsWith(filterValue, StringComparison.OrdinalIgnoreCase),
                "EndsWith" => (value ?? "").EndsWith(filterValue, StringComparison.OrdinalIgnoreCase),
                "IsEmpty" => string.IsNullOrWhiteSpace(value),
                "IsNotEmpty" => !string.IsNullOrWhiteSpace(value),
                _ => true
            };
        }

        /// <summary>
        /// Maps a sort field name to the item's text, with null turned into "". An unknown name
        /// also gives "", so a rule on it passes IsEmpty and passes Contains only with an empty
        /// filter.
        /// </summary>
        private string GetPreviewFilterValue(PreviewItem item, string? propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return "";
            return propertyName switch
            {
                "SheetNumber" => item.SheetNumber ?? "",
                "SheetName" => item.SheetName ?? "",
                "ViewName" => item.ViewName ?? "",
                "LevelDisplayName" => item.LevelDisplayName ?? "",
                "DisciplineDisplayName" => item.DisciplineDisplayName ?? "",
                "Status" => item.Status ?? "",
                "TitleBlockDisplayName" => item.TitleBlockDisplayName ?? "",
                "ScopeBoxDisplayName" => item.ScopeBoxDisplayName ?? "",
                "FirstTemplateDisplayName" => item.FirstTemplateDisplayName ?? "",
                "Template2DisplayName" => item.Template2DisplayName ?? "",
                "Template3DisplayName" => item.Template3DisplayName ?? "",
                "SecondTemplateDisplayName" => item.SecondTemplateDisplayName ?? "",
                "FinalTemplateDisplayName" => item.FinalTemplateDisplayName ?? "",
                _ => ""
            };
        }

        /// <summary>
        /// Trims the search, and a blank one matches every item. A match in any of the thirteen
        /// displayed fields, ignoring case, is enough.
        /// </summary>
        private static bool PreviewItemMatchesSearch(PreviewItem item, string filter)
        {
            var f = filter.Trim();
            if (f.Length == 0) return true;
            return ContainsIgnoreCase(item.SheetNumber, f) || ContainsIgnoreCase(item.SheetName, f)
                || ContainsIgnoreCase(item.ViewName, f) || ContainsIgnoreCase(item.LevelDisplayName, f)
                || ContainsIgnoreCase(item.DisciplineDisplayName, f) || ContainsIgnoreCase(item.Status, f)
                || ContainsIgnoreCase(item.TitleBlockDisplayName, f) || ContainsIgnoreCase(item.ScopeBoxDisplayName, f)
                || ContainsIgnoreCase(item.FirstTemplateDisplayName, f) || ContainsIgnoreCase(item.Template2DisplayName, f)
                || ContainsIgnoreCase(item.Template3DisplayName, f) || ContainsIgnoreCase(item.SecondTemplateDisplayName, f)
                || ContainsIgnoreCase(item.FinalTemplateDisplayName, f);
        }

        /// <summary>
        /// A null or empty value never matches, even an empty filter; PreviewItemMatchesSearch
        /// returns before that case reaches here.
        /// </summary>
        private static bool ContainsIgnoreCase(string? value, string filter) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
