/*
 * Copies a saved ProjectSetupProfile into the window's live state: phase, level and scope-box
 * rows, naming and numbering settings, the three rule grids, template matrices, preview sorting,
 * filtering and overrides. ApplyProfileCore drives the load, and the order of its steps matters.
 * Rows that must exist before later steps read them are filled first, and the preview is rebuilt
 * near the end so that it sees everything already restored. The phase, level and scope-box loaders
 * share one pattern. A pass with applySharedFields writes codes and names from one canonical saved
 * list into the Level collection. Per-tab passes with applySelection then restore only the checked
 * state from each tab's own list.
 */
using Talvinia.ProjectSetupTools.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Later steps read the phase, level and scope-box rows loaded here, such as the preview
        /// rebuilt from the tree state, so those three loaders run first.
        /// </summary>
        private void ApplyProfileCore(ProjectSetupProfile profile)
        {
            ApplyPhaseProfilesFromProfile(profile);
            ApplyLevelProfilesFromProfile(profile);
            ApplyScopeBoxProfilesFromProfile(profile);

            // Restore project tree configuration rules.
            ApplyTreeConfigRules(profile.TreeConfigRules);

            // Each naming profile is copied into the matching GlobalRules object, so the naming
            // settings are updated in place.
            ApplyNamingProfile(GlobalRules.LevelNaming, profile.NumberingRules.LevelNaming);
            ApplyNamingProfile(GlobalRules.ProjectNaming, profile.NumberingRules.ProjectNaming);
            ApplyNamingProfile(GlobalRules.GeneralNaming, profile.NumberingRules.GeneralNaming);

            // Profile v7 stores lane-specific use flags. Keep compatibility with old profiles.
            if (profile.ProfileVersion >= 7)
            {
                // From version 7 on, the stored flags are taken as they are, even when every rule
                // in that lane is unchecked.
                GlobalRules.UseLevelRules = profile.NumberingRules.UseLevelRules;
                GlobalRules.UseProjectRules = profile.NumberingRules.UseProjectRules;
                GlobalRules.UseGeneralRules = profile.NumberingRules.UseGeneralRules;
            }
            else
            {
                // Older profiles did not have separate use flags.
                GlobalRules.UseLevelRules = profile.LevelRules.Any(r => r.Use);
                // For older profiles a lane counts as in use when at least one of its saved rules
                // has Use set. An empty rule list gives false.
                GlobalRules.UseProjectRules = profile.ProjectRules.Any(r => r.Use);
                GlobalRules.UseGeneralRules = profile.GeneralRules.Any(r => r.Use);
            }

            // A null or empty saved dictionary leaves the current discipline codes untouched. A
            // non-empty one replaces them entirely, because Clear runs before the copy.
            if (profile.NumberingRules.DisciplineCodes != null && profile.NumberingRules.DisciplineCodes.Count > 0)
            {
                GlobalRules.DisciplineCodes.Clear();
                foreach (var kv in profile.NumberingRules.DisciplineCodes)
                {
                    GlobalRules.DisciplineCodes[kv.Key] = kv.Value;
                }
            }

            // Same replace-only-when-non-empty rule as the discipline codes. Saving an empty
            // SheetSeries therefore never wipes the current series.
            if (profile.NumberingRules.SheetSeries != null && profile.NumberingRules.SheetSeries.Count > 0)
            {
                GlobalRules.SheetSeries.Clear();
                foreach (var kv in profile.NumberingRules.SheetSeries)
                {
                    GlobalRules.SheetSeries[kv.Key] = kv.Value;
                }
            }

            if (profile.NumberingRules != null)
            {
                // Null custom values become empty strings, so bindings and name building never
                // receive null.
                GlobalRules.Custom1 = profile.NumberingRules.Custom1 ?? "";
                GlobalRules.Custom2 = profile.NumberingRules.Custom2 ?? "";
            }

            // Views/Sheets Create/Update enabled flags.
            // Older profiles do not have these fields, so both default to true.
            CreateViewsEnabled = profile.ProfileVersion >= 8 ? profile.CreateViewsEnabled : true;
            // A version 7 profile therefore loads with both Create Views and Create Sheets
            // switched on, whatever its other settings.
            CreateSheetsEnabled = profile.ProfileVersion >= 8 ? profile.CreateSheetsEnabled : true;

            // ActiveNamingSettings is re-pointed at the freshly loaded naming object of the tab
            // now open. If none of the three rule tabs is selected, it keeps its previous
            // reference.
            if (ReferenceEquals(tabMain?.SelectedItem, tiPerLevel))
            {
                ActiveNamingSettings = GlobalRules.LevelNaming;
            }
            else if (ReferenceEquals(tabMain?.SelectedItem, tiPerProject))
            {
                ActiveNamingSettings = GlobalRules.ProjectNaming;
            }
            else if (ReferenceEquals(tabMain?.SelectedItem, tiGeneral))
            {
                ActiveNamingSettings = GlobalRules.GeneralNaming;
            }

            // Notifications are raised after all assignments, so bound controls re-read the
            // finished values rather than a half-applied state.
            OnPropertyChanged(nameof(GlobalRules));
            OnPropertyChanged(nameof(ActiveNamingSettings));
            OnPropertyChanged(nameof(CreateViewsEnabled));
            OnPropertyChanged(nameof(CreateSheetsEnabled));

            // Each rule grid is rebuilt from scratch. A null saved list acts as an empty one,
            // which leaves the grid with only what EnsurePlaceholderRow adds.
            LevelRules.Clear();
            foreach (var r in profile.LevelRules ?? new List<ViewSheetRuleProfile>())
            {
                LevelRules.Add(FromRuleProfile(r));
            }

            ProjectRules.Clear();
            foreach (var r in profile.ProjectRules ?? new List<ViewSheetRuleProfile>())
            {
                ProjectRules.Add(FromRuleProfile(r));
            }

            GeneralRules.Clear();
            foreach (var r in profile.GeneralRules ?? new List<ViewSheetRuleProfile>())
            {
                // Only general rules are passed to SubscribeGeneralRule, one call per row created
                // here.
                var rule = FromRuleProfile(r);
                GeneralRules.Add(rule);
                SubscribeGeneralRule(rule);
            }

            // Runs after all three collections are refilled, so each check sees the loaded rows
            // and not the cleared ones.
            EnsurePlaceholderRow(LevelRules);
            EnsurePlaceholderRow(ProjectRules);
            EnsurePlaceholderRow(GeneralRules);

            // When no loaded general rule has IsMultiplierChild set,
            // ApplyGeneralSheetMultipliersSafe is called. Otherwise the loaded rows are kept as
            // they are and only the view and grid are refreshed.
            bool hasGeneralAutoSheets = GeneralRules.Any(r => r.IsMultiplierChild);
            if (!hasGeneralAutoSheets)
            {
                ApplyGeneralSheetMultipliersSafe();
            }
            else
            {
                _generalRulesView?.Refresh();
                dgGeneralRules.Items.Refresh();
            }

            // Restore project tree expand/collapse states.
            ApplyProjectTreeStates(profile.ProjectTreeStates);

            // Each saved matrix is written into the logic rows built by
            // RebuildFirstTemplateLogicTables on the next line, so the rebuild has to come first.
            ApplyGlobalApplyProfile(profile.GlobalApply);

            RebuildFirstTemplateLogicTables();
            ApplyFirstTemplateMatrix(profile.FloorPlanFirstTemplateCells, FloorPlanTemplateLogicRows);
            ApplyFirstTemplateMatrix(profile.CeilingPlanFirstTemplateCells, CeilingPlanTemplateLogicRows);

            // Sorting and filtering are restored before the rule views refresh and before the
            // preview is regenerated, so the rebuilt preview uses them.
            ApplyPreviewSortingProfile(profile);

            ApplyPreviewFilteringProfile(profile);

            _levelRulesView?.Refresh();
            _projectRulesView?.Refresh();
            _generalRulesView?.Refresh();

            // The preview is regenerated first and the saved overrides are laid on top of it.
            // Reversing the order would let the rebuild discard the overrides.
            RefreshPreviewFromCurrentTreeState(switchToPreviewTab: false);
            if (profile.PreviewOverrides != null && profile.PreviewOverrides.Count > 0)
            {
                ApplyPreviewOverrides(profile.PreviewOverrides);
                SyncPreviewItemSelectedObjects();
                dgPreview?.Items.Refresh();
            }
            // The create button state is computed only after any overrides are applied, because it
            // depends on the final preview rows.
            UpdateCreateButtonStateFromPreview();
            // Raised a second time so bindings pick up ActiveNamingSettings after the preview
            // steps above have run.
            OnPropertyChanged(nameof(ActiveNamingSettings));
        }

        /// <summary>
        /// Level and project selections fall back to the legacy Phases list when their own list is
        /// empty. General has no fallback, so older profiles leave the general phase selection
        /// unchanged.
        /// </summary>
        private void ApplyPhaseProfilesFromProfile(ProjectSetupProfile profile)
        {
            // Backward/compatible loading:
            // Rules/Preview are scope-specific, but Phase rows share Phase No / Custom Name / Filter so
            // the same phase renames identically across Per Level, Per Project, General, Rules and Preview.
            List<SelectablePhaseProfile> levelProfiles = profile.LevelPhases != null && profile.LevelPhases.Count > 0
                ? profile.LevelPhases
                : profile.Phases;

            // levelProfiles or projectProfiles can still end up null here, when Phases is null as
            // well. ApplyPhaseProfiles then returns without doing anything.
            List<SelectablePhaseProfile> projectProfiles = profile.ProjectPhases != null && profile.ProjectPhases.Count > 0
                ? profile.ProjectPhases
                : profile.Phases;

            List<SelectablePhaseProfile> generalProfiles = profile.GeneralPhases != null && profile.GeneralPhases.Count > 0
                ? profile.GeneralPhases
                : null;

            // v1.0.5:
            // Data-entry fields are shared across all phase tabs.
            // Edit in Per Level -> Per Project and General receive the same Phase No / Custom Name /
            // Default Filter settings.
            List<SelectablePhaseProfile> canonicalProfiles = null;
            // The canonical list is the first non-empty one in the order Level, Project, General,
            // legacy Phases. Example: a profile with only GeneralPhases and Phases filled takes
            // its phase codes and names from GeneralPhases.
            if (profile.LevelPhases != null && profile.LevelPhases.Count > 0)
            {
                canonicalProfiles = profile.LevelPhases;
            }
            else if (profile.ProjectPhases != null && profile.ProjectPhases.Count > 0)
            {
                canonicalProfiles = profile.ProjectPhases;
            }
            else if (profile.GeneralPhases != null && profile.GeneralPhases.Count > 0)
            {
                canonicalProfiles = profile.GeneralPhases;
            }
            else if (profile.Phases != null && profile.Phases.Count > 0)
            {
                canonicalProfiles = profile.Phases;
            }

            if (canonicalProfiles != null)
            {
                // The shared-field pass writes only into LevelAvailablePhases and touches no
                // selection. The following passes restore only selection, so codes and names come
                // from a single source.
                ApplyPhaseProfiles(canonicalProfiles, LevelAvailablePhases, applySharedFields: true, applySelection: false);
            }

            ApplyPhaseProfiles(levelProfiles, LevelAvailablePhases, applySharedFields: false, applySelection: true);
            ApplyPhaseProfiles(projectProfiles, ProjectAvailablePhases, applySharedFields: false, applySelection: true);

            if (generalProfiles != null)
            {
                ApplyPhaseProfiles(generalProfiles, GeneralAvailablePhases, applySharedFields: false, applySelection: true);
            }

            // v1.0.4 compatibility fix:
            // Profiles saved by older builds or edited manually may contain phase rows without OriginalName.
            // Rules/Preview use OriginalName as the stable phase key. If it is empty, a renamed phase such as
            // "1 - Custom phase 1" will not be normalized back to "1 -" for $PHASE_NO$/$PHASE_NAME$.
            RepairPhaseOriginalNames();
            // The repair runs after every apply pass because ApplyPhaseProfiles returns early on
            // an empty list. Rows in a tab whose list was skipped would otherwise keep a blank
            // OriginalName.
            RefreshPhaseGrids();
        }

        private void ApplyPhaseProfiles(
            List<SelectablePhaseProfile> saved,
            System.Collections.ObjectModel.ObservableCollection<SelectablePhase> targetCollection,
            bool applySharedFields = true,
            bool applySelection = true)
        {
            // A null or empty saved list leaves every row unchanged, including its selection.
            if (saved == null || saved.Count == 0 || targetCollection == null) return;

            foreach (SelectablePhase sp in targetCollection)
            {
                var info = sp.Info;
                if (info == null) continue;

                // Safety: every generated/existing phase should always remember its original Revit name.
                // Profile matching and variables such as $PHASE_NAME$ must use this field, not the editable display text.
                if (string.IsNullOrWhiteSpace(info.OriginalName))
                {
                    // OriginalName is filled before matching so FindSavedPhaseProfile can use it.
                    // Name is preferred, and CustomName is used only when Name is blank.
                    if (!string.IsNullOrWhiteSpace(info.Name)) info.OriginalName = info.Name;
                    else if (!string.IsNullOrWhiteSpace(info.CustomName)) info.OriginalName = info.CustomName;
                }

                // Rows with no saved counterpart keep their current selection and fields.
                SelectablePhaseProfile? p = FindSavedPhaseProfile(saved, info);
                if (p == null) continue;

                if (applySelection)
                {
                    sp.IsSelected = p.IsSelected;
                }

                if (applySharedFields)
                {
                    // IMPORTANT:
                    // OriginalName is the Revit phase itself, not user-editable data.
                    // Do NOT overwrite Info.OriginalName from profile JSON.
                    // Older profiles could contain stale/duplicated OriginalName values, which later surfaced as
                    // duplicate Level/Project Namespaces. Matching is primarily by Id/Revit name.
                    info.PhaseCode = p.PhaseCode ?? "";
                    // A blank saved custom name does not blank the row. It is replaced by
                    // GetDefaultPhaseCustomName, unlike the level and scope-box loaders, which
                    // write an empty string.
                    var savedCustomName = p.CustomName ?? "";
                    info.CustomName = string.IsNullOrWhiteSpace(savedCustomName)
                        ? GetDefaultPhaseCustomName(info)
                        : savedCustomName;
                    // A blank saved filter keeps the row's current filter, or "Show All" when that
                    // is null.
                    info.PhaseFilter = string.IsNullOrWhiteSpace(p.PhaseFilter) ? (info.PhaseFilter ?? "Show All") : p.PhaseFilter;
                }
            }
        }

        /// <summary>
        /// Matching runs in stages of decreasing reliability, and the first stage that finds
        /// anything wins. Within a stage the first matching saved row is taken, so duplicates later
        /// in the list are ignored. All name comparisons ignore case.
        /// </summary>
        private static SelectablePhaseProfile? FindSavedPhaseProfile(List<SelectablePhaseProfile> saved, PhaseInfo info)
        {
            if (saved == null || info == null) return null;

            // Stable identity first. Revit phase Id survives renames and re-sorting.
            if (info.Id != 0)
            {
                // An Id of 0 is skipped, so it cannot match every saved row whose Id was also left
                // at 0.
                var byId = saved.FirstOrDefault(x => x.Id == info.Id);
                if (byId != null) return byId;
            }

            // Next: stable technical/original name. This also supports profiles saved with older builds.
            if (!string.IsNullOrWhiteSpace(info.OriginalName))
            {
                // The row's OriginalName is checked against both the saved OriginalName and the
                // saved RevitName. Example: OriginalName "Existing" matches a saved row whose
                // RevitName is "EXISTING".
                var byOriginal = saved.FirstOrDefault(x =>
                    (!string.IsNullOrWhiteSpace(x.OriginalName) && string.Equals(x.OriginalName, info.OriginalName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.RevitName) && string.Equals(x.RevitName, info.OriginalName, StringComparison.OrdinalIgnoreCase)));
                if (byOriginal != null) return byOriginal;
            }

            // Next: current Revit name.
            if (!string.IsNullOrWhiteSpace(info.Name))
            {
                var byRevit = saved.FirstOrDefault(x =>
                    (!string.IsNullOrWhiteSpace(x.RevitName) && string.Equals(x.RevitName, info.Name, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.OriginalName) && string.Equals(x.OriginalName, info.Name, StringComparison.OrdinalIgnoreCase)));
                if (byRevit != null) return byRevit;
            }

            // Last fallback for manually-edited name-based profiles.
            if (!string.IsNullOrWhiteSpace(info.CustomName))
            {
                // The last stage matches on the editable display name, so it can only succeed if
                // the display name was not changed since saving.
                return saved.FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.CustomName) &&
                    string.Equals(x.CustomName, info.CustomName, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// Uses the same fill rule as ApplyPhaseProfiles, Name first and then CustomName, over all
        /// three tab collections. Rows whose three names are all blank stay without an
        /// OriginalName.
        /// </summary>
        private void RepairPhaseOriginalNames()
        {
            foreach (SelectablePhase sp in LevelAvailablePhases.Concat(ProjectAvailablePhases).Concat(GeneralAvailablePhases))
            {
                if (sp?.Info == null) continue;
                PhaseInfo info = sp.Info;
                if (string.IsNullOrWhiteSpace(info.OriginalName))
                {
                    if (!string.IsNullOrWhiteSpace(info.Name)) info.OriginalName = info.Name;
                    else if (!string.IsNullOrWhiteSpace(info.CustomName)) info.OriginalName = info.CustomName;
                }
            }
        }

        private void RefreshPhaseGrids()
        {
            // Each grid refreshes inside its own try, so an exception from one grid is swallowed
            // and does not stop the others from refreshing.
            try { dgPhases?.Items.Refresh(); } catch { }
            try { dgLevels?.Items.Refresh(); } catch { }
            try { dgScopeBoxes?.Items.Refresh(); } catch { }
        }

        private void ApplyLevelProfilesFromProfile(ProjectSetupProfile profile)
        {
            // Compatibility:
            // LevelLevels/ProjectLevels are the new independent scopes.
            // Old Levels is only used by old profiles and must not force LevelLevels and ProjectLevels
            // to keep the same selected state.
            List<SelectableLevelProfile>? sharedProfiles = null;
            // The shared source is the first non-empty list in the order LevelLevels,
            // ProjectLevels, legacy Levels. Its codes and names are written only into
            // LevelAvailableLevels.
            if (profile.LevelLevels != null && profile.LevelLevels.Count > 0)
            {
                sharedProfiles = profile.LevelLevels;
            }
            else if (profile.ProjectLevels != null && profile.ProjectLevels.Count > 0)
            {
                sharedProfiles = profile.ProjectLevels;
            }
            else if (profile.Levels != null && profile.Levels.Count > 0)
            {
                sharedProfiles = profile.Levels;
            }

            // Each tab restores its selection from its own list and falls back to legacy Levels
            // only when its own list is empty. Two tabs can therefore keep different checked
            // levels.
            List<SelectableLevelProfile>? levelProfiles = profile.LevelLevels != null && profile.LevelLevels.Count > 0
                ? profile.LevelLevels
                : profile.Levels;

            List<SelectableLevelProfile>? projectProfiles = profile.ProjectLevels != null && profile.ProjectLevels.Count > 0
                ? profile.ProjectLevels
                : profile.Levels;

            // v1.0.5: Levels/Level options are shared across Per Level, Per Project and General tabs.
            if (sharedProfiles != null)
            {
                ApplyLevelProfiles(sharedProfiles, LevelAvailableLevels, applySharedFields: true, applySelection: false);
            }

            ApplyLevelProfiles(levelProfiles, LevelAvailableLevels, applySharedFields: false, applySelection: true);
            ApplyLevelProfiles(projectProfiles, ProjectAvailableLevels, applySharedFields: false, applySelection: true);

            try { dgLevels?.Items.Refresh(); } catch { }
        }

        /// <summary>
        /// Rows are matched by Id first and then by RevitName ignoring case. Unmatched rows keep
        /// their state, and a null or empty saved list changes nothing.
        /// </summary>
        private void ApplyLevelProfiles(List<SelectableLevelProfile> saved, System.Collections.ObjectModel.ObservableCollection<SelectableLevel> targetCollection, bool applySharedFields = true, bool applySelection = true)
        {
            if (saved == null || saved.Count == 0 || targetCollection == null) return;

            foreach (var sl in targetCollection)
            {
                if (sl?.Info == null) continue;

                // Prefer the stable Revit elementId, then fall back to revitName for old profiles.
                var p = saved.FirstOrDefault(x => x.Id == sl.Info.Id)
                        ?? saved.FirstOrDefault(x => string.Equals(x.RevitName, sl.Info.Name, StringComparison.OrdinalIgnoreCase));
                if (p == null) continue;

                if (applySelection)
                {
                    sl.IsSelected = p.IsSelected;
                }

                if (applySharedFields)
                {
                    // Null saved values become empty strings, so a blank saved custom name clears
                    // the row's custom name instead of keeping the current one.
                    sl.Info.LevelCode = p.LevelCode ?? "";
                    sl.Info.CustomName = p.CustomName ?? "";
                }
            }
        }

        private void ApplyScopeBoxProfilesFromProfile(ProjectSetupProfile profile)
        {
            // Keep SBox independent per tab:
            // Level tab must be populated from LevelScopeBoxes.
            // Project tab must be populated from ProjectScopeBoxes.
            // Do NOT reuse the same profile list for both tabs, otherwise both tabs get the same SBox names.

            List<SelectableScopeBoxProfile>? sharedProfiles = null;
            // The shared source is the first non-empty list in the order LevelScopeBoxes,
            // ProjectScopeBoxes, legacy ScopeBoxes.
            if (profile.LevelScopeBoxes != null && profile.LevelScopeBoxes.Count > 0)
            {
                sharedProfiles = profile.LevelScopeBoxes;
            }
            else if (profile.ProjectScopeBoxes != null && profile.ProjectScopeBoxes.Count > 0)
            {
                sharedProfiles = profile.ProjectScopeBoxes;
            }
            else if (profile.ScopeBoxes != null && profile.ScopeBoxes.Count > 0)
            {
                sharedProfiles = profile.ScopeBoxes;
            }

            // When a tab's own list is empty, both tabs take their selection from the legacy
            // ScopeBoxes list.
            List<SelectableScopeBoxProfile>? levelProfiles = profile.LevelScopeBoxes != null && profile.LevelScopeBoxes.Count > 0
                ? profile.LevelScopeBoxes
                : profile.ScopeBoxes;

            List<SelectableScopeBoxProfile>? projectProfiles = profile.ProjectScopeBoxes != null && profile.ProjectScopeBoxes.Count > 0
                ? profile.ProjectScopeBoxes
                : profile.ScopeBoxes;

            // v1.0.5: Levels/SBox options are shared across Per Level, Per Project and General tabs.
            // The current scope only decides which rows are visible/selected, not whether the row name changes.
            if (sharedProfiles != null)
            {
                ApplyScopeBoxProfiles(sharedProfiles, LevelAvailableScopeBoxes, applySharedFields: true, applySelection: false);
            }

            ApplyScopeBoxProfiles(levelProfiles, LevelAvailableScopeBoxes, applySharedFields: false, applySelection: true);
            ApplyScopeBoxProfiles(projectProfiles, ProjectAvailableScopeBoxes, applySharedFields: false, applySelection: true);

            try { dgScopeBoxes?.Items.Refresh(); } catch { }
        }

        /// <summary>
        /// Same matching and flag handling as ApplyLevelProfiles, with scope-box fields added to
        /// the shared pass.
        /// </summary>
        private void ApplyScopeBoxProfiles(List<SelectableScopeBoxProfile> saved, System.Collections.ObjectModel.ObservableCollection<SelectableScopeBox> targetCollection, bool applySharedFields = true, bool applySelection = true)
        {
            if (saved == null || saved.Count == 0) return;
            if (targetCollection == null) return;

            foreach (var ssb in targetCollection)
            {
                if (ssb?.Info == null) continue;

                // Prefer the stable Revit elementId, then fall back to revitName for old profiles.
                var p = saved.FirstOrDefault(x => x.Id == ssb.Info.Id)
                        ?? saved.FirstOrDefault(x => string.Equals(x.RevitName, ssb.Info.Name, StringComparison.OrdinalIgnoreCase));
                if (p == null) continue;

                if (applySelection)
                {
                    ssb.IsSelected = p.IsSelected;
                }

                if (applySharedFields)
                {
                    ssb.Info.ScopeBoxCode = p.ScopeBoxCode ?? "";
                    ssb.Info.CustomName = p.CustomName ?? "";
                    ssb.Info.ViewTitle = p.ViewTitle ?? "";
                    // A saved scale of 0 or less keeps the current scale. A positive one goes
                    // through EnsureListedScale first, so the value is among the listed scales
                    // before the row takes it.
                    if (p.Scale > 0)
                    {
                        EnsureListedScale(p.Scale);
                        ssb.Info.Scale = p.Scale;
                    }
                }
            }
        }
    }
}
