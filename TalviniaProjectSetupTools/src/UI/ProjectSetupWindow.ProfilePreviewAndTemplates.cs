/*
 * Restores settings from a saved profile onto the window's live collections. Each saved record is
 * matched to a current object, first by numeric ID or key and then by a case-insensitive name or
 * field match, and the current value is left in place when nothing matches. The first-template
 * matrix and the preview overrides patch existing cells and PreviewItems, while the sort and
 * filter rule lists are cleared, rebuilt and padded to fixed minimum counts of four and six.
 * Lookups read AvailableViewTemplates, AvailableTitleBlocks, LevelAvailableScopeBoxes,
 * AvailablePlaceableElements and the preview field lists, so these must be filled before a profile
 * is applied. Two shared helpers follow: one rebuilds a rule's template dropdown while keeping its
 * selections, and one finds the common leading text of a set of strings.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Pairs each live matrix cell with a saved cell, by key first and then by the level,
        /// phase, discipline and view-kind tuple, and resolves the saved template against
        /// AvailableViewTemplates. Cells with no saved counterpart, or whose template can't be
        /// found, keep their current selection.
        /// </summary>
        private void ApplyFirstTemplateMatrix(List<FirstTemplateMatrixCellProfile> savedCells, IEnumerable<FirstViewTemplateLogicRow> rows)
        {
            if (savedCells == null || rows == null)
                return;

            // Blank keys are dropped and duplicate keys collapse to the first saved entry,
            // compared case-insensitively, so "A1" and "a1" give one record and ToDictionary never
            // meets a duplicate key.
            var savedByKey = savedCells
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                foreach (var cell in row.Cells)
                {
                    FirstTemplateMatrixCellProfile saved = null;
                    if (!string.IsNullOrWhiteSpace(cell.Key))
                        savedByKey.TryGetValue(cell.Key, out saved);

                    if (saved == null)
                    {
                        // The tuple fallback scans every saved cell, so it also covers live cells
                        // whose key is blank or whose saved key no longer matches; null discipline
                        // codes and view kinds compare equal to empty strings.
                        saved = savedCells.FirstOrDefault(x =>
                            x.LevelId == cell.LevelId &&
                            x.PhaseId == cell.PhaseId &&
                            string.Equals(x.DisciplineCode ?? "", cell.DisciplineCode ?? "", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.ViewKind ?? "", cell.ViewKind ?? "", StringComparison.OrdinalIgnoreCase));
                    }

                    if (saved == null)
                        continue;

                    // The ID is tried before the name, so the name lookup only matters when no
                    // template has that ID. Id and object are set together so they stay in step.
                    var match = AvailableViewTemplates.FirstOrDefault(x => x.Id == saved.SelectedTemplateId)
                             ?? AvailableViewTemplates.FirstOrDefault(x => string.Equals(x.Name, saved.SelectedTemplateName, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        cell.SelectedTemplate = match;
                        cell.SelectedTemplateId = match.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Saved rules whose field property name has no case-insensitive match in PreviewSortFields
        /// are dropped without notice, and matched rules keep their saved order.
        /// </summary>
        private void ApplyPreviewSortingProfile(ProjectSetupProfile profile)
        {
            InitializePreviewSorting();

            PreviewSortingSettings.SortRules.Clear();
            if (profile.PreviewSortRules != null && profile.PreviewSortRules.Count > 0)
            {
                foreach (var sr in profile.PreviewSortRules)
                {
                    var match = PreviewSortFields.FirstOrDefault(x =>
                        string.Equals(x.PropertyName, sr.FieldPropertyName, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        PreviewSortingSettings.SortRules.Add(new PreviewSortRule
                        {
                            SelectedField = match,
                            IsAscending = sr.IsAscending,
                            ShowHeader = sr.ShowHeader,
                            BlankLine = sr.BlankLine
                        });
                    }
                }
            }

            // Pads only, never trims: two matched rules become two filled rules plus two blank
            // ones, while five matched rules stay five.
            while (PreviewSortingSettings.SortRules.Count < 4)
                PreviewSortingSettings.SortRules.Add(new PreviewSortRule());

            // The itemize flag is set before ApplyDefaultPreviewSort is called, so that call runs
            // with the loaded value.
            PreviewSortingSettings.ItemizeEveryInstance = profile.PreviewItemizeEveryInstance;
            ApplyDefaultPreviewSort();
        }

        private void ApplyPreviewFilteringProfile(ProjectSetupProfile profile)
        {
            InitializePreviewFiltering();

            // A null saved search string becomes an empty string.
            PreviewGlobalSearchFilter = profile.PreviewGlobalSearchFilter ?? "";

            PreviewFilteringSettings.FilterRules.Clear();
            if (profile.PreviewFilterRules != null)
            {
                foreach (var fr in profile.PreviewFilterRules)
                {
                    // A saved rule survives only if its field matches a current filter field. An
                    // unknown operator key does not drop the rule; it falls back to the "Contains"
                    // operator instead.
                    var fieldMatch = PreviewFilterFields.FirstOrDefault(x =>
                        string.Equals(x.PropertyName, fr.FieldPropertyName, StringComparison.OrdinalIgnoreCase));
                    var opMatch = PreviewFilterOperators.FirstOrDefault(x =>
                        string.Equals(x.OperatorKey, fr.OperatorKey, StringComparison.OrdinalIgnoreCase));

                    if (fieldMatch != null)
                    {
                        PreviewFilteringSettings.FilterRules.Add(new PreviewFilterRule
                        {
                            SelectedField = fieldMatch,
                            SelectedOperator = opMatch ?? PreviewFilterOperators.FirstOrDefault(x => x.OperatorKey == "Contains"),
                            Value = fr.Value ?? ""
                        });
                    }
                }
            }

            // Pads to at least six rules, each blank row preset to "Contains" so its operator box
            // is not empty.
            while (PreviewFilteringSettings.FilterRules.Count < 6)
            {
                PreviewFilteringSettings.FilterRules.Add(new PreviewFilterRule
                {
                    SelectedOperator = PreviewFilterOperators.FirstOrDefault(x => x.OperatorKey == "Contains")
                });
            }

            // The view filter is refreshed once, after the search text and every rule are in
            // place.
            RefreshPreviewViewFilter();
        }

        /// <summary>
        /// Applies saved per-item edits to PreviewItems in three passes: exact key matches, then
        /// shared-key matches for the items still unmatched, then copying each chosen override's
        /// fields onto its item. A null or empty list leaves every item unchanged.
        /// </summary>
        private void ApplyPreviewOverrides(List<PreviewOverrideProfile> overrides)
        {
            if (overrides == null || overrides.Count == 0) return;

            // Group by identity within the same source and fall back to the shared ID
            // for older JSON files. This lets edits survive renamed views without applying
            // one independent-worksheet edit to another worksheet on the same view.
            var savedByKey = overrides
                .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Maps each non-empty shared identity from PreviewOverrideIdentity to the first
            // override met while enumerating savedByKey, so later overrides that share it are
            // ignored in the fallback.
            var savedBySharedKey = new Dictionary<string, PreviewOverrideProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in savedByKey)
            {
                string sharedKey = PreviewOverrideIdentity(kv.Key);
                if (sharedKey.Length > 0 && !savedBySharedKey.ContainsKey(sharedKey))
                    savedBySharedKey[sharedKey] = kv.Value;
            }

            // previewMatches holds the chosen override for each item; usedOverrides lets the
            // fallback pass skip any override already claimed by the exact pass or an earlier
            // fallback.
            var previewMatches = new Dictionary<PreviewItem, PreviewOverrideProfile>();
            var usedOverrides = new HashSet<PreviewOverrideProfile>();

            // Exact identities run first so an independent worksheet cannot consume another
            // worksheet row that has a similar view but a different source identity.
            foreach (var item in PreviewItems)
            {
                string identityKey = BuildPreviewOverrideKey(item);
                if (savedByKey.TryGetValue(identityKey, out var ov))
                {
                    previewMatches[item] = ov;
                    usedOverrides.Add(ov);
                }
            }

            // Fallback: match by the shared legacy key for old files or for an item whose
            // identity text changed because there is no persisted ID yet.
            foreach (var item in PreviewItems)
            {
                if (previewMatches.ContainsKey(item))
                    continue;

                // An empty shared identity means this item has no fallback and stays unmatched.
                string sharedKey = PreviewOverrideIdentity(BuildPreviewOverrideKey(item));
                if (sharedKey.Length == 0)
                    continue;

                if (savedBySharedKey.TryGetValue(sharedKey, out var ov) && !usedOverrides.Contains(ov))
                {
                    previewMatches[item] = ov;
                    usedOverrides.Add(ov);
                }
            }

            foreach (var kv in previewMatches)
            {
                var item = kv.Key; var ov = kv.Value;

                // Text fields are overwritten only by non-blank saved values, so a blank saved
                // sheet name keeps the item's current one.
                if (!string.IsNullOrWhiteSpace(ov.SheetNumber)) item.SheetNumber = ov.SheetNumber;
                if (!string.IsNullOrWhiteSpace(ov.SheetName)) item.SheetName = ov.SheetName;
                if (!string.IsNullOrWhiteSpace(ov.ViewName)) item.ViewName = ov.ViewName;

                // The saved ID is copied even when no title block matches by ID or name; in that
                // case TitleBlock keeps its current object while TitleBlockId changes.
                if (ov.TitleBlockId > 0)
                {
                    item.TitleBlockId = ov.TitleBlockId;
                    var tb = AvailableTitleBlocks.FirstOrDefault(x => x.Id == ov.TitleBlockId)
                          ?? AvailableTitleBlocks.FirstOrDefault(x => string.Equals(x.Name, ov.TitleBlockName, StringComparison.OrdinalIgnoreCase));
                    if (tb != null) item.TitleBlock = tb;
                }

                // The check is != 0 rather than > 0, so a negative saved scope box ID is applied
                // too. Candidates come from the Info of each entry in LevelAvailableScopeBoxes.
                if (ov.ScopeBoxId != 0)
                {
                    item.ScopeBoxId = ov.ScopeBoxId;
                    var sb = LevelAvailableScopeBoxes.Select(x => x.Info).FirstOrDefault(x => x.Id == ov.ScopeBoxId)
                          ?? LevelAvailableScopeBoxes.Select(x => x.Info).FirstOrDefault(x => string.Equals(x.Name, ov.ScopeBoxName, StringComparison.OrdinalIgnoreCase));
                    if (sb != null) item.ScopeBox = sb;
                }

                if (ov.Scale > 0)
                {
                    // Only positive scales are applied, and EnsureListedScale runs with the scale
                    // before ViewScale is set.
                    EnsureListedScale(ov.Scale);
                    item.ViewScale = ov.Scale;
                }

                // Templates by ID first, falling back to name matching (e.g. when reopening in a different project)
                if (ov.FirstTemplateId > 0)
                {
                    item.FirstTemplateId = ov.FirstTemplateId;
                    var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == ov.FirstTemplateId)
                         ?? AvailableViewTemplates.FirstOrDefault(x => string.Equals(x.Name, ov.FirstTemplateName, StringComparison.OrdinalIgnoreCase));
                    if (t != null) item.FirstTemplate = t;
                }
                if (ov.Template2Id > 0)
                {
                    item.Template2Id = ov.Template2Id;
                    var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == ov.Template2Id)
                         ?? AvailableViewTemplates.FirstOrDefault(x => string.Equals(x.Name, ov.Template2Name, StringComparison.OrdinalIgnoreCase));
                    if (t != null) item.Template2 = t;
                }
                if (ov.Template3Id > 0)
                {
                    item.Template3Id = ov.Template3Id;
                    var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == ov.Template3Id)
                         ?? AvailableViewTemplates.FirstOrDefault(x => string.Equals(x.Name, ov.Template3Name, StringComparison.OrdinalIgnoreCase));
                    if (t != null) item.Template3 = t;
                }
                if (ov.SecondTemplateId > 0)
                {
                    item.SecondTemplateId = ov.SecondTemplateId;
                    var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == ov.SecondTemplateId)
                         ?? AvailableViewTemplates.FirstOrDefault(x => string.Equals(x.Name, ov.SecondTemplateName, StringComparison.OrdinalIgnoreCase));
                    if (t != null) item.SecondTemplate = t;
                }
                if (ov.FinalTemplateId > 0)
                {
                    item.FinalTemplateId = ov.FinalTemplateId;
                    var t = AvailableViewTemplates.FirstOrDefault(x => x.Id == ov.FinalTemplateId)
                         ?? AvailableViewTemplates.FirstOrDefault(x => string.Equals(x.Name, ov.FinalTemplateName, StringComparison.OrdinalIgnoreCase));
                    if (t != null) item.FinalTemplate = t;
                }
                // FindByIdOrName takes the list, the saved ID and name, and selectors for ID and
                // name; if it returns null, the ?? keeps the item's current placement value.
                if (ov.PlaceView1Id > 0) item.PlaceView1 = FindByIdOrName(AvailablePlaceableElements, ov.PlaceView1Id, ov.PlaceView1Name, x => x.Id, x => x.Name) ?? item.PlaceView1;
                if (ov.PlaceView2Id > 0) item.PlaceView2 = FindByIdOrName(AvailablePlaceableElements, ov.PlaceView2Id, ov.PlaceView2Name, x => x.Id, x => x.Name) ?? item.PlaceView2;
            }
        }

        // ===================== Shared helpers =====================

        /// <summary>
        /// Recompute a rule's FilteredTemplates list from the current family kind, and
        /// clear any template selection that doesn't belong to the new kind.
        /// Adds any pre-existing orphan templates that aren't in AvailableViewTemplates
        /// so the user can still see/preserve the loaded value.
        /// </summary>
        private void UpdateRuleFilteredTemplates(ViewSheetRule rule)
        {
            if (rule == null) return;

            List<ViewTemplateInfo> filtered;
            if (rule.RevitViewType == null)
            {
                // No view type chosen yet - show everything so the user can browse.
                filtered = AvailableViewTemplates.ToList();
            }
            else
            {
                // When Resolve yields a kind, only templates that Matches accepts for it are
                // listed.
                string kind = ViewTemplateKind.Resolve(rule);
                if (string.IsNullOrEmpty(kind))
                {
                    // View type changed but the new value isn't recognized - show all
                    // rather than showing nothing.
                    filtered = AvailableViewTemplates.ToList();
                }
                else
                {
                    filtered = AvailableViewTemplates
                        .Where(t => ViewTemplateKind.Matches(t, kind))
                        .ToList();

                    // Defensive: if filtering produced nothing, show everything to avoid
                    // a permanently-empty dropdown when the catalog is curated unevenly.
                    if (filtered.Count == 0)
                        filtered = AvailableViewTemplates.ToList();
                }
            }

            // Capture pre-filter selections so they aren't lost.
            var preserved2 = rule.Template2;
            var preserved3 = rule.Template3;
            var preservedMain = rule.ViewTemplate;

            // Ensure appends a selected template whose Id is not already listed, so a loaded
            // selection of another kind, or one missing from AvailableViewTemplates, still appears
            // in the dropdown. A template whose Id is already present is not added twice.
            Ensure(preserved2);
            Ensure(preserved3);
            Ensure(preservedMain);

            void Ensure(ViewTemplateInfo t)
            {
                if (t != null && !filtered.Any(x => x.Id == t.Id))
                    filtered.Add(t);
            }

            // The list is assigned before the three selections are written back, so they are set
            // against the rebuilt list.
            rule.FilteredTemplates = filtered;
            // Restore (re-add) selections after FilteredTemplates rebuild. Setting the same
            // object back is safe; if the object isn't in the new list, WPF just won't show
            // it as the selected item, but the binding value stays.
            rule.Template2 = preserved2;
            rule.Template3 = preserved3;
            rule.ViewTemplate = preservedMain;
        }

        
        /// <summary>
        /// Returns the longest leading text shared by all strings, compared by ordinal character.
        /// Null or empty input gives "", and a single string is returned whole. Example: "A-101",
        /// "A-102", "A-201" start with len 5; "A-102" cuts it to 4 ("A-10") and "A-201" to 2, so
        /// the result is "A-".
        /// </summary>
        private string GetCommonPrefix(IEnumerable<string> strings)
        {
            if (strings == null || !strings.Any()) return "";
            var list = strings.ToList();
            if (list.Count == 1) return list[0];

            string prefix = list[0];
            int len = prefix.Length;

            foreach (var s in list)
            {
                int i = 0;
                // len only shrinks, so each string is compared just up to the shortest prefix
                // found so far, and the first string costs a full pass against itself.
                while (i < len && i < s.Length && prefix[i] == s[i])
                {
                    i++;
                }
                len = i;
            }

            return prefix.Substring(0, len);
        }
    }
}
