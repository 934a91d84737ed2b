/*
 * Builds preview rows for view and sheet creation by expanding each enabled rule over its levels,
 * phases and scope boxes, then filling each row's sheet number, sheet name, view name and title
 * from naming patterns. GeneratePreview walks three rule groups in a fixed order (level, project,
 * general), each gated by a flag on the global rules, and passes every enabled rule to ProcessRule
 * with that group's lists and naming settings. ProcessRule appends to one shared list and counts a
 * rule's sequence number from rows already in it, so call order shapes numbering. Token
 * substitution goes through one NamingTokenService instance that SetTreeDValues also configures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvinia.ProjectSetupTools.Utilities;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.Services
{
    public class NumberingRuleService
    {
        /// <summary>
        /// One token service per instance, used by every ResolveTokens call in ProcessRule, so
        /// values set through SetTreeDValues stay in effect for later previews from this object.
        /// </summary>
        private readonly NamingTokenService _tokenService = new NamingTokenService();

        public void SetTreeDValues(IDictionary<string, string> values)
        {
            _tokenService.SetTreeDValues(values);
        }

        /// <summary>
        /// Returns an empty list when globalRules is null. Null rules and rules with Use false are
        /// skipped in every group, and rows come out as level rows, then project rows, then general
        /// rows.
        /// </summary>
        public List<PreviewItem> GeneratePreview(
            List<ViewSheetRule> levelRules,
            List<ViewSheetRule> projectRules,
            List<ViewSheetRule> generalRules,
            List<LevelInfo> levelRulesLevels,
            List<PhaseInfo> levelRulesPhases,
            List<ScopeBoxInfo> levelRulesScopeBoxes,
            List<LevelInfo> projectRulesLevels,
            List<PhaseInfo> projectRulesPhases,
            List<ScopeBoxInfo> projectRulesScopeBoxes,
            List<PhaseInfo> generalRulesPhases,
            NumberingRule globalRules)
        {
            var previewItems = new List<PreviewItem>();
            if (globalRules == null) return previewItems;

            if (globalRules.UseLevelRules && levelRules != null)
            {
                foreach (var rule in levelRules)
                {
                    if (rule == null) continue;
                    if (!rule.Use) continue;
                    // Level rules pass their level list unchanged, so a null or empty level list
                    // yields no rows for them: ProcessRule returns on null levels and loops zero
                    // times on an empty list.
                    ProcessRule(previewItems, rule, levelRulesLevels, levelRulesPhases, levelRulesScopeBoxes, globalRules, globalRules.LevelNaming, generalRules, false);
                }
            }

            if (globalRules.UseProjectRules && projectRules != null)
            {
                foreach (var rule in projectRules)
                {
                    if (rule == null) continue;
                    if (!rule.Use) continue;
                    // With no levels, project rules get one placeholder level with Id -1, which
                    // ProcessRule treats as no level: LevelName becomes "NA" and null is handed to
                    // the token resolver.
                    var applicableLevels = (projectRulesLevels == null || !projectRulesLevels.Any())
                        ? new List<LevelInfo> { new LevelInfo { Id = -1, Name = "NA", CustomName = "NA", LevelCode = "" } }
                        : projectRulesLevels;
                    // A placeholder phase with Id 0 keeps one row per level; since its Id is not
                    // positive, the row's Phase stays null and PhaseName is the empty CustomName.
                    var phases = (projectRulesPhases == null || !projectRulesPhases.Any()) ?
                                 new List<PhaseInfo> { new PhaseInfo { Id = 0, Name = "", OriginalName = "", CustomName = "", PhaseCode = "", PhaseFilter = "" } } :
                                 projectRulesPhases;

                    // Project rules are flagged with isProjectRule and use ProjectNaming.
                    ProcessRule(previewItems, rule, applicableLevels, phases, projectRulesScopeBoxes, globalRules, globalRules.ProjectNaming, generalRules, true);
                }
            }

            if (globalRules.UseGeneralRules && generalRules != null)
            {
                foreach (var rule in generalRules)
                {
                    if (rule == null) continue;
                    if (!rule.Use) continue;

                    // General rules are not tied to a level; this Id -1 entry gives exactly one
                    // level pass, named "NA".
                    var dummyLevel = new LevelInfo { Name = "", Id = -1 };
                    // Without explicit general phases, one phase is picked from the rule or from
                    // the level-rule phases. With scope boxes passed as null, each general rule
                    // yields one row per phase.
                    var phases = (generalRulesPhases != null && generalRulesPhases.Count > 0)
                        ? generalRulesPhases
                        : new List<PhaseInfo> { GetEffectiveSinglePhaseForNaming(rule, levelRulesPhases) };
                    // Passing GeneralNaming here is what ProcessRule compares against to enable
                    // per-rule naming overrides.
                    ProcessRule(previewItems, rule, new List<LevelInfo> { dummyLevel }, phases, null, globalRules, globalRules.GeneralNaming, generalRules, false);
                }
            }

            return previewItems;
        }

        /// <summary>
        /// Adds one PreviewItem per level × phase × scope box combination; for example 2 levels, 3
        /// phases and no usable scope boxes give 2 × 3 × 1 = 6 rows.
        /// </summary>
        private void ProcessRule(List<PreviewItem> previewItems, ViewSheetRule rule, List<LevelInfo> applicableLevels, List<PhaseInfo> phases, List<ScopeBoxInfo> selectedScopeBoxes, NumberingRule globalRules, NamingSettings naming, List<ViewSheetRule> generalRules, bool isProjectRule = false)
        {
            var localPhases = new List<PhaseInfo>();
            // An empty or null phase list is replaced by one unnamed phase so the phase loop still
            // runs once.
            if (phases != null && phases.Count > 0)
                localPhases.AddRange(phases);
            else
                localPhases.Add(new PhaseInfo { Name = "" });

            var localScopeBoxes = new List<ScopeBoxInfo>();
            if (selectedScopeBoxes != null && selectedScopeBoxes.Any())
            {
                foreach (var scopeBox in selectedScopeBoxes)
                {
                    if (scopeBox == null) continue;

                    // Entries with Id -101 or named "Dependent View" (any case) count as no scope
                    // box and are dropped.
                    var isNone =
                        scopeBox.Id == -101 ||
                        string.Equals(scopeBox.Name, "Dependent View", StringComparison.OrdinalIgnoreCase);

                    if (isNone)
                        continue;

                    localScopeBoxes.Add(scopeBox);
                }
            }

            // A null entry stands for no scope box so the innermost loop still runs once; such
            // rows get "Independent View", scale 100 and ScopeBoxId 0.
            if (!localScopeBoxes.Any())
                localScopeBoxes.Add(null);
                                          
            // Checked only after the local lists are built; a null level list or rule adds
            // nothing.
            if (applicableLevels == null || rule == null) return;

            foreach (var level in applicableLevels)
            {
                foreach (var phase in localPhases)
                {
                    foreach (var scopeBox in localScopeBoxes)
                    {
                        // Only a positive Id counts as a real box; a non-null box with Id 0 or
                        // less is still kept on the row and its Id copied, but it is labelled
                        // "Independent View".
                        bool hasRealScopeBox = scopeBox != null && scopeBox.Id > 0;
                        string scopeMode = hasRealScopeBox ? scopeBox.Name : "Independent View";
                        string resolvedScopeName = hasRealScopeBox ? scopeBox.Name : "Independent View";

                        // Per-row copy of the rule bound to this row's phase and scope box; the
                        // token service reads this copy, while the PreviewItem keeps the original
                        // rule.
                        var rowRule = new ViewSheetRule
                        {
                            Discipline = rule.Discipline,
                            SubDiscipline = rule.SubDiscipline,
                            RuleNumber = rule.RuleNumber,
                            ViewGroup = rule.ViewGroup,
                            RevitViewType = rule.RevitViewType,
                            Phase = phase,
                            ScopeBox = scopeBox,
                            ScopeBoxMode = scopeMode,
                            ViewTemplate = rule.ViewTemplate,
                            TitleBlock = rule.TitleBlock,
                            CreateView = rule.CreateView,
                            CreateSheet = rule.CreateSheet,
                            PlaceViewOnSheet = rule.PlaceViewOnSheet,
                            PlanViewType = rule.PlanViewType,
                            SheetNumberRule = rule.SheetNumberRule,
                            ViewNameRule = rule.ViewNameRule,
                            SheetNameRule = rule.SheetNameRule,
                            TitleOnSheetRule = rule.TitleOnSheetRule,
                            IsGeneralSheet = rule.IsGeneralSheet,
                            TargetLevel = rule.TargetLevel
                        };

                        // Each entry with Info is rewrapped in a new MultiSelectViewInfo carrying
                        // its IsSelected flag; null entries and entries without Info are skipped.
                        foreach (var dv in rule.DraftingViews)
                            if (dv?.Info != null) rowRule.DraftingViews.Add(new MultiSelectViewInfo(dv.Info) { IsSelected = dv.IsSelected });
                        foreach (var sc in rule.Schedules)
                            if (sc?.Info != null) rowRule.Schedules.Add(new MultiSelectViewInfo(sc.Info) { IsSelected = sc.IsSelected });
                        foreach (var lg in rule.Legends)
                            if (lg?.Info != null) rowRule.Legends.Add(new MultiSelectViewInfo(lg.Info) { IsSelected = lg.IsSelected });

                        // 1-based count of rows already in the list whose Rule equals this rule;
                        // with 2 levels × 2 phases one rule's rows get 1, 2, 3, 4 in loop order.
                        var sequence = previewItems.Count(i => i.Rule == rule) + 1;

                        // General-sheet format applies only when the rule is in generalRules and
                        // is not a section or elevation.
                        bool useGeneralSheetFormat = generalRules?.Contains(rule) == true && !IsSectionOrElevationRule(rule);

                        // Level and Phase are set only for positive Ids, otherwise null; ViewScale
                        // falls back to 100 without a box or with a non-positive scale, and the
                        // first and second template slots start empty with Id 0.
                        var preview = new PreviewItem
                        {
                            Rule = rule,
                            IsProjectRule = isProjectRule,
                            Level = (level.Id > 0) ? level : null,
                            LevelId = level.Id,
                            LevelName = level.Id > 0
                                ? (level.CustomName ?? level.Name ?? "NA")
                                : "NA",
                            Phase = (phase.Id > 0) ? phase : null,
                            PhaseId = phase.Id,
                            PhaseName = phase.CustomName ?? phase.Name ?? phase.OriginalName,
                            DisciplineCode = rule.Discipline,
                            TemplateViewKind = ViewTemplateKind.Resolve(rule),
                            ScopeBox = scopeBox,
                            ScopeBoxMode = scopeMode,
                            ScopeBoxName = resolvedScopeName,
                            ScopeBoxId = scopeBox?.Id ?? 0L,
                            ViewScale = (scopeBox != null && scopeBox.Scale > 0) ? scopeBox.Scale : 100,
                            ViewTitleName = scopeBox?.ViewTitle ?? "",
                            IsGeneralSheet = useGeneralSheetFormat,
                            IsChecked = true,
                            Status = "Ready",
                            FirstTemplate = null,
                            Template2 = rule.Template2,
                            Template3 = rule.Template3,
                            SecondTemplate = null,
                            FinalTemplate = rule.ViewTemplate,
                            FirstTemplateId = 0,
                            Template2Id = (rule.Template2?.Id).GetValueOrDefault(),
                            Template3Id = (rule.Template3?.Id).GetValueOrDefault(),
                            SecondTemplateId = 0,
                            FinalTemplateId = (rule.ViewTemplate?.Id).GetValueOrDefault(),
                            TitleBlock = rule.TitleBlock,
                            TitleBlockName = rule.TitleBlock?.Name ?? "",
                        };

                        // Selected names exclude unselected entries, entries without Info,
                        // non-positive Ids and "<None>" in any case; the names are joined with ",
                        // " below, and an empty result also clears the matching ShouldPlace flag.
                        var selectedDraftingViews = (rule.DraftingViews?
                            .Where(x => x.IsSelected && x.Info != null && x.Info.Id > 0 && !string.Equals(x.Info.Name, "<None>", StringComparison.OrdinalIgnoreCase))?
                            .Select(x => x.Info.Name)
                            .ToList()) ?? new List<string>();

                        var selectedSchedules = (rule.Schedules?
                            .Where(x => x.IsSelected && x.Info != null && x.Info.Id > 0 && !string.Equals(x.Info.Name, "<None>", StringComparison.OrdinalIgnoreCase))?
                            .Select(x => x.Info.Name)
                            .ToList()) ?? new List<string>();

                        var selectedLegends = (rule.Legends?
                            .Where(x => x.IsSelected && x.Info != null && x.Info.Id > 0 && !string.Equals(x.Info.Name, "<None>", StringComparison.OrdinalIgnoreCase))?
                            .Select(x => x.Info.Name)
                            .ToList()) ?? new List<string>();

                        preview.DraftingViewName = selectedDraftingViews.Count > 0 ? string.Join(", ", selectedDraftingViews) : "";
                        preview.ScheduleName = selectedSchedules.Count > 0 ? string.Join(", ", selectedSchedules) : "";
                        preview.LegendName = selectedLegends.Count > 0 ? string.Join(", ", selectedLegends) : "";

                        preview.ShouldPlaceDraftingView = selectedDraftingViews.Count > 0;
                        preview.ShouldPlaceSchedule = selectedSchedules.Count > 0;
                        preview.ShouldPlaceLegend = selectedLegends.Count > 0;

                        // ---------------- Numbering / naming ----------------
                        bool isGeneralForNaming = (naming == globalRules.GeneralNaming);

                        // The sheet number pattern always comes from the naming settings; only
                        // general rules may override the sheet name, view name and title patterns
                        // below.
                        string effectiveSheetNumberRule = naming.SheetNumberRule;
                        string effectiveSheetNameRule = naming.SheetNameRule;

                        if (isGeneralForNaming)
                        {
                            // فقط اگر خالی نبود و با {NAME} یکی نبود، override کن؛ وگرنه قاعدهٔ پیش‌فرض نام‌گذاری می‌ماند
                            if (!string.IsNullOrWhiteSpace(rule.SheetNameRule) &&
                                !rule.SheetNameRule.Trim().Equals("{NAME}", StringComparison.OrdinalIgnoreCase))
                            {
                                effectiveSheetNameRule = rule.SheetNameRule;
                            }
                        }

                        string effectiveViewNameRule =
                            (isGeneralForNaming && !string.IsNullOrWhiteSpace(rule.ViewNameRule))
                            ? rule.ViewNameRule
                            : naming.ViewNameRule;

                        // Placeholder levels (Id -1) reach the resolver as null, and the scope box
                        // is taken from the per-row copy.
                        preview.SheetNumber = _tokenService.ResolveTokens(
                            effectiveSheetNumberRule,
                            rowRule,
                            level.Id == -1 ? null : level,
                            phase,
                            rowRule.ScopeBox,
                            globalRules,
                            sequence);

                        preview.SheetName = _tokenService.ResolveTokens(
                            effectiveSheetNameRule,
                            rowRule,
                            level.Id == -1 ? null : level,
                            phase,
                            rowRule.ScopeBox,
                            globalRules,
                            sequence);

                        // if auto-generated general sheet, enforce same view name as sheet name
                        if (useGeneralSheetFormat)
                        {
                            // When the resolved sheet name is blank, the rule's ViewGroup text is
                            // resolved as a pattern instead.
                            preview.ViewName = !string.IsNullOrWhiteSpace(preview.SheetName)
                                ? preview.SheetName
                                : _tokenService.ResolveTokens(
                                    rule.ViewGroup ?? "",
                                    rowRule,
                                    level.Id == -1 ? null : level,
                                    phase,
                                    rowRule.ScopeBox,
                                    globalRules,
                                    sequence);
                        }
                        else
                        {
                            // Without UseCustomViewName the view name simply repeats the sheet
                            // name.
                            preview.ViewName = naming.UseCustomViewName
                                ? _tokenService.ResolveTokens(
                                    effectiveViewNameRule,
                                    rowRule,
                                    level.Id == -1 ? null : level,
                                    phase,
                                    rowRule.ScopeBox,
                                    globalRules,
                                    sequence)
                                : preview.SheetName;
                        }

                        // Same override rule as the view name: a non-blank TitleOnSheetRule wins
                        // only for general rules.
                        var effectiveTitleOnSheetRule =
                            (isGeneralForNaming && !string.IsNullOrWhiteSpace(rule.TitleOnSheetRule))
                                ? rule.TitleOnSheetRule
                                : naming.TitleOnSheetRule;

                        // With UseTitleOnSheet off, the title falls back to the view name already
                        // chosen.
                        preview.TitleOnSheet = naming.UseTitleOnSheet
                            ? _tokenService.ResolveTokens(
                                effectiveTitleOnSheetRule,
                                rowRule,
                                level.Id == -1 ? null : level,
                                phase,
                                rowRule.ScopeBox,
                                globalRules,
                                sequence)
                            : preview.ViewName;

                        // Any "{{" left after resolution in the number, sheet name or view name is
                        // reported as an unresolved phase token; the text is appended to "Ready"
                        // as "Ready | Warning: ...", and the row is still added.
                        if ((preview.SheetNumber?.Contains("{{") == true) || (preview.SheetName?.Contains("{{") == true) || (preview.ViewName?.Contains("{{") == true))
                        {
                            preview.Status = preview.Status + (string.IsNullOrEmpty(preview.Status) ? "" : " | ") + $"Warning: Phase token unresolved. Phase='{phase?.Name}', Code='{phase?.PhaseCode}'";
                        }

                        previewItems.Add(preview);
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring test over view group, view type name and view family; a
        /// ViewGroup of "Building Sections" matches, and a null rule gives a blank string and
        /// false.
        /// </summary>
        private bool IsSectionOrElevationRule(ViewSheetRule rule)
        {
            var text = $"{rule?.ViewGroup} {rule?.RevitViewType?.Name} {rule?.RevitViewType?.ViewFamily}".ToLowerInvariant();
            return text.Contains("section") || text.Contains("elevation");
        }

        /// <summary>
        /// Picks one phase: the rule's own phase if its Id is positive; otherwise the first
        /// selected phase whose combined text contains "new" or "construction" in any case, else
        /// the first selected; otherwise a blank phase.
        /// </summary>
        private PhaseInfo GetEffectiveSinglePhaseForNaming(ViewSheetRule rule, List<PhaseInfo> selectedPhases)
        {
            if (rule.Phase != null && rule.Phase.Id > 0)
                return rule.Phase;

            if (selectedPhases != null && selectedPhases.Count > 0)
            {
                return selectedPhases.FirstOrDefault(p =>
                {
                    var text = $"{p.Name} {p.OriginalName} {p.CustomName} {p.PhaseCode}".ToLowerInvariant();
                    return text.Contains("new") || text.Contains("construction");
                }) ?? selectedPhases[0];
            }

            return new PhaseInfo { Name = "", OriginalName = "", PhaseCode = "" };
        }
    }
}
