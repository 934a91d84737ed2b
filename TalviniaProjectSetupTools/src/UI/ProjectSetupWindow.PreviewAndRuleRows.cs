/*
 * Builds the preview of views and sheets from the rule rows that are switched on and enabled in
 * the tree, together with the selected levels, phases and scope boxes, and keeps the Create button
 * in step with that preview. A refresh runs a fixed pipeline: the numbering service generates
 * items, then scales, view template lists, title blocks, duplicate checks and statuses are applied
 * before the items replace the grid's contents. Rule rows get multi-select lists of drafting
 * views, schedules and legends whose selection changes schedule a fresh preview. Each rule
 * collection is kept ending in a blank placeholder row. Rows that already exist can be re-synced
 * from the active tree configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region Preview refresh pipeline

        /// <summary>
        /// Runs the whole preview pipeline; when switchToPreviewTab is true the Preview tab is
        /// selected at the end.
        /// </summary>
        private void RefreshPreviewFromCurrentTreeState(bool switchToPreviewTab)
        {
            NormalizeLegacyViewGroups();
            ResolveRuleScopeBoxes();

            // Levels and phases for level rules come only from explicit selections, while project
            // levels and phases use the fallback chains in GetEffectiveProjectLevels and
            // GetEffectiveProjectPhases.
            var levelRulesLevels = LevelAvailableLevels.Where(l => l.IsSelected).Select(l => l.Info).ToList();
            var levelPhases = LevelAvailablePhases.Where(p => p.IsSelected).Select(p => p.Info).ToList();
            var projectLevels = GetEffectiveProjectLevels();
            var projectPhases = GetEffectiveProjectPhases();
            var generalPhases = GeneralAvailablePhases.Where(p => p.IsSelected).Select(p => p.Info).ToList();

            // A rule counts only if its Use box is ticked and IsRuleEnabledInTree also accepts it.
            var selectedLevelRules = LevelRules
                .Where(r => r.Use && IsRuleEnabledInTree(r))
                .ToList();
            var selectedProjectRules = ProjectRules
                .Where(r => r.Use && IsRuleEnabledInTree(r))
                .ToList();
            var selectedGeneralRules = GeneralRules
                .Where(r => r.Use && IsRuleEnabledInTree(r))
                .ToList();

            // The nested ifs reach the early exit only when no category is both globally enabled
            // and has at least one selected rule; a single usable category is enough to go on and
            // generate.
            if (!GlobalRules.UseLevelRules || !selectedLevelRules.Any())
                if (!GlobalRules.UseProjectRules || !selectedProjectRules.Any())
                    if (!GlobalRules.UseGeneralRules || !selectedGeneralRules.Any())
                    {
                        // Clearing the items and rebuilding the tree keeps an old preview from
                        // staying on screen, and Create is disabled because nothing is left to
                        // create.
                        ReplacePreviewItems(null);
                        BuildPreviewTree(PreviewItems);
                        if (btnCreate != null)
                        {
                            btnCreate.IsEnabled = false;
                        }
                        return;
                    }

            var levelScopes = GetSelectedScopeBoxes(LevelAvailableScopeBoxes);
            var projectScopes = GetSelectedScopeBoxes(ProjectAvailableScopeBoxes);

            // The tree's D values are pushed to the numbering service before GeneratePreview so
            // numbering reflects the current tree.
            _numberingService.SetTreeDValues(BuildTreeDValues());
            var previewItems = _numberingService.GeneratePreview(
                selectedLevelRules, selectedProjectRules, selectedGeneralRules,
                levelRulesLevels, levelPhases, levelScopes,
                projectLevels, projectPhases, projectScopes,
                generalPhases, GlobalRules);

            foreach (var item in previewItems)
            {
                if (item == null)
                {
                    continue;
                }

                // Each item's template kind is resolved here, before the scale check and template
                // filtering, which both run after it.
                item.TemplateViewKind = ViewTemplateKind.Resolve(item);

                // In a non-metric project a scale of 100 is kept only if CommonScales lists it;
                // otherwise it falls back to 96. EnsureListedScale then runs for every item, so
                // the scale list always contains whatever scale the item ends up with.
                if (!IsMetricProject() && item.ViewScale == 100)
                {
                    bool supported = CommonScales.Any(s => s != null && s.Value == 100);
                    if (!supported)
                    {
                        item.ViewScale = 96;
                    }
                }

                EnsureListedScale(item.ViewScale);
            }

            // Template assignment runs before AssignSharedFilteredTemplates, so templates already
            // set on items can be added to each item's filtered list.
            if (IsFirstTemplateLogicEnabled)
            {
                ApplyFirstTemplateLogic(previewItems);
            }

            AssignSharedFilteredTemplates(previewItems);

            if (IsGlobalTitleBlockApplyEnabled)
            {
                ApplyGlobalTitleBlockLogic(previewItems);
            }

            // Duplicate validation runs before the title block status info and status
            // normalisation, which both follow it.
            _duplicateService.ValidatePreviewItems(previewItems, _doc, _dataService);

            if (IsGlobalTitleBlockApplyEnabled)
            {
                AddGlobalTitleBlockStatusInfo(previewItems);
            }

            NormalizePreviewStatuses(previewItems);
            ReplacePreviewItems(previewItems);
            BuildPreviewTree(PreviewItems);

            UpdateCreateButtonStateFromPreview();
            if (switchToPreviewTab)
            {
                tabPreview.IsSelected = true;
            }
        }

        /// <summary>
        /// Swaps in a new set of preview items; the grid's ItemsSource is detached during the swap
        /// and the view's refresh is deferred until the sort has been applied.
        /// </summary>
        private void ReplacePreviewItems(IEnumerable<PreviewItem> items)
        {
            if (PreviewItemsView == null)
            {
                InitializePreviewItemsView();
            }

            IEnumerable savedItemsSource = null;
            if (dgPreview != null)
            {
                savedItemsSource = dgPreview.ItemsSource;
                dgPreview.ItemsSource = null;
            }

            IDisposable deferRefresh = null;
            try
            {
                // DeferRefresh batches the replace and the default sort into one refresh when it
                // is disposed in the finally block.
                deferRefresh = PreviewItemsView?.DeferRefresh();
                PreviewItems.ReplaceAll(items);
                ApplyDefaultPreviewSort();
            }
            finally
            {
                deferRefresh?.Dispose();

                if (dgPreview != null)
                {
                    // The grid gets back the source it had, or the preview view when it had none,
                    // even if the replace or the sort throws.
                    dgPreview.ItemsSource = savedItemsSource ?? (IEnumerable)PreviewItemsView;
                }
            }
        }

        /// <summary>
        /// Gives each item its own list of templates matching its view kind, plus any templates
        /// already assigned to it.
        /// </summary>
        private void AssignSharedFilteredTemplates(List<PreviewItem> items)
        {
            if (items == null)
            {
                return;
            }

            // Cache the filtered templates per view kind so each kind is filtered only once.
            var bucketCache = new Dictionary<string, List<ViewTemplateInfo>>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                // Items whose kind is blank are resolved again, and the result is stored on the
                // item.
                string kind = string.IsNullOrWhiteSpace(item.TemplateViewKind)
                    ? ViewTemplateKind.Resolve(item)
                    : item.TemplateViewKind;

                item.TemplateViewKind = kind;

                // A null kind is cached under an empty key; keys compare case-insensitively, so
                // "Floor Plan" and "floor plan" share one filtered bucket.
                if (!bucketCache.TryGetValue(kind ?? "", out var bucket))
                {
                    bucket = FilterTemplatesForKind(kind);
                    bucketCache[kind ?? ""] = bucket;
                }

                // WithAssignedTemplates copies the bucket, so templates added for one item never
                // leak into the cached list shared by other items of the same kind.
                item.FilteredTemplates = WithAssignedTemplates(bucket, item);
            }
        }

        private List<ViewTemplateInfo> FilterTemplatesForKind(string kind)
        {
            // A blank kind means no filtering: every available template is offered.
            if (string.IsNullOrWhiteSpace(kind))
            {
                return AvailableViewTemplates.ToList();
            }

            return AvailableViewTemplates
                .Where(t => ViewTemplateKind.Matches(t, kind))
                .ToList();
        }

        /// <summary>
        /// Returns a copy of source with the item's assigned templates appended, matched first by
        /// name and then by Id; only templates found in AvailableViewTemplates are ever added.
        /// </summary>
        private List<ViewTemplateInfo> WithAssignedTemplates(List<ViewTemplateInfo> source, PreviewItem item)
        {
            var list = source != null ? source.ToList() : new List<ViewTemplateInfo>();

            void AddIfMissing(ViewTemplateInfo template)
            {
                string resolvedName = template?.Name;
                if (string.IsNullOrWhiteSpace(resolvedName))
                {
                    return;
                }

                // Name matching ignores case, and a template already in the list is not added
                // twice.
                if (list.Any(t => t.Name.Equals(resolvedName, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                // The instance added is the one from AvailableViewTemplates, not the object held
                // by the item.
                var assigned = AvailableViewTemplates.FirstOrDefault(
                    t => t.Name.Equals(resolvedName, StringComparison.OrdinalIgnoreCase));

                if (assigned != null)
                {
                    list.Add(assigned);
                }
            }

            void AddIfMissingById(long id)
            {
                // Ids of zero or below are treated as unassigned and skipped.
                if (id <= 0)
                {
                    return;
                }

                if (list.Any(t => t.Id == id))
                {
                    return;
                }

                var assigned = AvailableViewTemplates.FirstOrDefault(t => t.Id == id);
                if (assigned != null)
                {
                    list.Add(assigned);
                }
            }

            AddIfMissing(item.FirstTemplate);
            AddIfMissing(item.Template2);
            AddIfMissing(item.Template3);
            AddIfMissing(item.SecondTemplate);
            AddIfMissing(item.FinalTemplate);

            AddIfMissingById(item.FirstTemplateId);
            AddIfMissingById(item.Template2Id);
            AddIfMissingById(item.Template3Id);
            AddIfMissingById(item.SecondTemplateId);
            AddIfMissingById(item.FinalTemplateId);

            return list;
        }

        /// <summary>
        /// Selected project levels with a positive Id win; otherwise the first valid project level
        /// is used, then the first valid level from the level-rules list, and finally an empty
        /// list.
        /// </summary>
        private List<LevelInfo> GetEffectiveProjectLevels()
        {
            var selected = ProjectAvailableLevels
                .Where(l => l.IsSelected && l.Info != null && l.Info.Id > 0)
                .Select(l => l.Info)
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            // For example, with nothing ticked and project levels whose Ids are 0 and 12, only the
            // level with Id 12 is returned.
            var firstAvailable = ProjectAvailableLevels.Select(l => l.Info).FirstOrDefault(i => i != null && i.Id > 0)
                ?? LevelAvailableLevels.Select(l => l.Info).FirstOrDefault(i => i != null && i.Id > 0);
            return firstAvailable != null ? new List<LevelInfo> { firstAvailable } : new List<LevelInfo>();
        }

        /// <summary>
        /// Phase fallback order: selected project phases, then selected level-rule phases, then
        /// every project phase with info.
        /// </summary>
        private List<PhaseInfo> GetEffectiveProjectPhases()
        {
            var selected = ProjectAvailablePhases
                .Where(p => p.IsSelected && p.Info != null)
                .Select(p => p.Info)
                .ToList();
            if (selected.Count > 0)
            {
                return selected;
            }

            var levelSelected = LevelAvailablePhases
                .Where(p => p.IsSelected && p.Info != null)
                .Select(p => p.Info)
                .ToList();
            if (levelSelected.Count > 0)
            {
                return levelSelected;
            }

            return ProjectAvailablePhases
                .Where(p => p.Info != null)
                .Select(p => p.Info)
                .ToList();
        }

        /// <summary>
        /// Without a debounce timer the filter refreshes at once; otherwise restarting the timer
        /// folds bursts of calls into one refresh after the interval.
        /// </summary>
        private void SchedulePreviewFilterRefresh()
        {
            if (_previewFilterDebounceTimer == null)
            {
                RefreshPreviewViewFilter();
                return;
            }

            _previewFilterDebounceTimer.Stop();
            _previewFilterDebounceTimer.Start();
        }

        /// <summary>
        /// Create is enabled only when a preview exists, views or sheets are enabled, and at least
        /// one item still has work left after its status is applied.
        /// </summary>
        private void UpdateCreateButtonStateFromPreview()
        {
            // The tree's selection is copied onto the items before their ShouldCreate and
            // ShouldPlace flags are read below.
            ApplyPreviewTreeSelectionToItems();

            bool hasPreview = PreviewItems.Any();
            bool wantsViews = CreateViewsEnabled;
            bool wantsSheets = CreateSheetsEnabled;

            bool hasActionableItem = PreviewItems.Any(i =>
            {
                if (i == null)
                {
                    return false;
                }

                bool itemCreatesViews = wantsViews && i.ShouldCreateView;
                // Placing a drafting view, schedule, legend or either plan view counts as sheet
                // work, just like creating the sheet itself.
                bool itemCreatesSheets = wantsSheets && (i.ShouldCreateSheet
                    || i.ShouldPlaceDraftingView
                    || i.ShouldPlaceSchedule
                    || i.ShouldPlaceLegend
                    || i.ShouldPlaceView1
                    || i.ShouldPlaceView2);
                if (!itemCreatesViews && !itemCreatesSheets)
                {
                    return false;
                }

                // SplitBlockingWork may clear either flag depending on the item's status, so an
                // item that is blocked for both kinds of work is not actionable.
                SplitBlockingWork(i.Status, ref itemCreatesViews, ref itemCreatesSheets);
                return itemCreatesViews || itemCreatesSheets;
            });

            if (btnCreate != null)
            {
                btnCreate.IsEnabled = hasPreview && (wantsViews || wantsSheets) && hasActionableItem;
            }
        }

        /// <summary>
        /// Refreshes the preview while leaving the selected tab as it is.
        /// </summary>
        private void AutoRefreshPreview()
        {
            RefreshPreviewFromCurrentTreeState(false);
        }

        #endregion
        #region Multi-select rule rows

        /// <summary>
        /// Fills a rule's three multi-select lists with one entry for each available drafting view,
        /// schedule and legend.
        /// </summary>
        private void InitializeMultiSelectLists(ViewSheetRule rule)
        {
            foreach (var info in AvailableDraftingViews)
            {
                rule.DraftingViews.Add(CreateMultiSelectViewInfo(rule, info, "Drafting"));
            }

            foreach (var info in AvailableSchedules)
            {
                rule.Schedules.Add(CreateMultiSelectViewInfo(rule, info, "Schedule"));
            }

            foreach (var info in AvailableLegends)
            {
                rule.Legends.Add(CreateMultiSelectViewInfo(rule, info, "Legend"));
            }
        }

        /// <summary>
        /// The kind string decides which display property is raised; any value other than
        /// "Drafting" or "Schedule" is treated as a legend.
        /// </summary>
        private MultiSelectViewInfo CreateMultiSelectViewInfo(ViewSheetRule rule, RevitViewInfo info, string kind)
        {
            var viewInfo = new MultiSelectViewInfo(info);

            viewInfo.PropertyChanged += (_, e) =>
            {
                // Only selection changes matter; other property changes neither touch the display
                // nor refresh the preview.
                if (e.PropertyName != nameof(MultiSelectViewInfo.IsSelected))
                {
                    return;
                }

                // Any exception from the notification is ignored, so the preview refresh below is
                // still scheduled.
                try
                {
                    if (kind == "Drafting") rule.NotifyPlaceableDisplayChanged(nameof(ViewSheetRule.DraftingViewsDisplay));
                    else if (kind == "Schedule") rule.NotifyPlaceableDisplayChanged(nameof(ViewSheetRule.SchedulesDisplay));
                    else rule.NotifyPlaceableDisplayChanged(nameof(ViewSheetRule.LegendsDisplay));
                }
                catch { }

                SchedulePreviewRefresh();
            };

            return viewInfo;
        }

        /// <summary>
        /// A placeholder row is one with Use off and no view group, which is how the blank trailing
        /// row looks.
        /// </summary>
        private static bool IsPlaceholderRow(ViewSheetRule rule)
        {
            return rule != null && !rule.Use && string.IsNullOrWhiteSpace(rule.ViewGroup);
        }

        /// <summary>
        /// Moves the first matching rule out of from; if to already holds a match, the rule is
        /// removed without being added.
        /// </summary>
        private static void MoveMatchingRule(ObservableCollection<ViewSheetRule> from, ObservableCollection<ViewSheetRule> to, Func<ViewSheetRule, bool> matches)
        {
            var rule = from.FirstOrDefault(matches);
            if (rule == null)
            {
                return;
            }

            from.Remove(rule);
            if (!to.Any(matches))
            {
                // The rule goes in before the last row, so a trailing placeholder stays last: with
                // 3 rows it lands at index 2, and an empty target puts it at index 0.
                to.Insert(Math.Max(0, to.Count - 1), rule);
            }
        }

        /// <summary>
        /// Appends a blank placeholder row unless the collection already ends with one; an empty
        /// collection always gets one.
        /// </summary>
        private void EnsurePlaceholderRow(ObservableCollection<ViewSheetRule> collection)
        {
            if (collection.Count != 0 && IsPlaceholderRow(collection.Last()))
            {
                return;
            }

            var empty = new ViewSheetRule { Use = false, Status = "Ready" };
            InitializeMultiSelectLists(empty);
            // Placeholder rows in the general rules collection are flagged as general sheets.
            if (collection == GeneralRules)
                empty.IsGeneralSheet = true;
            collection.Add(empty);
        }

        #endregion
        /// <summary>
        /// Re-syncs every row that has a view group with its entry in the active tree
        /// configuration; rows with no matching entry stay as they are.
        /// </summary>
        private void UpdateExistingRulesFromConfig()
        {
            var allRows = LevelRules.Concat(ProjectRules).Concat(GeneralRules)
                .Where(r => !string.IsNullOrEmpty(r.ViewGroup));

            foreach (var rowRule in allRows)
            {
                // The lookup uses the row's current discipline, before that discipline is
                // overwritten with the config's D value below.
                var config = ViewGroupNaming.FindRuleConfig(
                    ActiveTreeConfig.Rules, rowRule.ViewGroup, rowRule.Discipline);
                if (config == null)
                {
                    continue;
                }

                if (ViewGroupNaming.IsLegacyPrefixed(rowRule.ViewGroup, config.Discipline, config.Name))
                {
                    // Legacy rows stored a prefixed group name; keep only the category.
                    rowRule.ViewGroup = ViewGroupNaming.CategoryName(config.Name);
                }

                // The discipline is set first, so a General Sheet rule copies the new D value into
                // its sheet number rule.
                rowRule.Discipline = config.DValue;
                rowRule.RuleNumber = config.HashValue;
                rowRule.SubDiscipline = config.TypeValue;

                // Update plan view type
                if (config.Name.Contains("Ceiling"))
                    rowRule.PlanViewType = PlanViewType.CeilingPlan;
                else
                    rowRule.PlanViewType = PlanViewType.FloorPlan;

                // Update sheet number rule
                if (config.RuleType == "General Sheet")
                    rowRule.SheetNumberRule = rowRule.Discipline;

                // Update view family
                rowRule.RevitViewType = FindViewFamilyType(
                    config.ViewType, config.Name, config.Discipline);

                // Restore templates from config
                if (config.Template2 != "NA" && !string.IsNullOrWhiteSpace(config.Template2))
                {
                    // A template of "NA" or blank clears the slot; a name not found in
                    // AvailableViewTemplates also leaves it null.
                    rowRule.Template2 = AvailableViewTemplates.FirstOrDefault(
                        t => t.Name.Equals(config.Template2, StringComparison.OrdinalIgnoreCase));
                }
                else rowRule.Template2 = null;

                if (config.Template3 != "NA" && !string.IsNullOrWhiteSpace(config.Template3))
                {
                    rowRule.Template3 = AvailableViewTemplates.FirstOrDefault(
                        t => t.Name.Equals(config.Template3, StringComparison.OrdinalIgnoreCase));
                }
                else rowRule.Template3 = null;

                if (config.FinalTemplate != "NA" && !string.IsNullOrWhiteSpace(config.FinalTemplate))
                {
                    rowRule.ViewTemplate = AvailableViewTemplates.FirstOrDefault(
                        t => t.Name.Equals(config.FinalTemplate, StringComparison.OrdinalIgnoreCase));
                }
                else rowRule.ViewTemplate = null;

                // Restore multi-select placeable views
                ApplyMultiSelectFromConfig(rowRule.DraftingViews, config.DraftingView);
                // Schedules and legends are restored the same way as drafting views, from the
                // config's own fields.
                ApplyMultiSelectFromConfig(rowRule.Schedules, config.Schedule);
                ApplyMultiSelectFromConfig(rowRule.Legends, config.Legend);

                // Runs after the templates are set, so the row's filtered list is rebuilt from
                // them.
                UpdateRuleFilteredTemplates(rowRule);
            }
        }
    }
}
