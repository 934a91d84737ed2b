/*
 * Serializable snapshot of the setup tool's state: profile metadata, numbering rules, phase, level
 * and scope-box selections for several groups, view/sheet rules, global apply settings, template
 * matrices, tree states, and preview sort and filter settings. Every list and nested profile
 * starts initialized, so a newly constructed profile holds empty collections rather than null.
 * Nothing in the class validates or links its members; they are plain data carriers.
 */
using System;
using System.Collections.Generic;

namespace Talvinia.ProjectSetupTools.Models
{
    public class ProjectSetupProfile
    {
        public string ProfileName { get; set; } = "Default Profile";
        public int ProfileVersion { get; set; } = 8;
        public string ToolVersion { get; set; } = "Talvinia.ProjectSetupTools-Revit2025";
        /// <summary>
        /// Stamped at construction in round-trip "O" format from the current UTC time, so it
        /// records when the object was created unless a caller overwrites it.
        /// </summary>
        public string SavedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");

        public NumberingRuleProfile NumberingRules { get; set; } = new NumberingRuleProfile();

        /// <summary>
        /// One set of selections; the Level, Project and General prefixed lists below hold separate
        /// selections of the same profile types.
        /// </summary>
        public List<SelectablePhaseProfile> Phases { get; set; } = new List<SelectablePhaseProfile>();
        public List<SelectableLevelProfile> Levels { get; set; } = new List<SelectableLevelProfile>();
        public List<SelectableScopeBoxProfile> ScopeBoxes { get; set; } = new List<SelectableScopeBoxProfile>();

        public List<SelectablePhaseProfile> LevelPhases { get; set; } = new List<SelectablePhaseProfile>();
        public List<SelectableLevelProfile> LevelLevels { get; set; } = new List<SelectableLevelProfile>();
        public List<SelectableScopeBoxProfile> LevelScopeBoxes { get; set; } = new List<SelectableScopeBoxProfile>();

        public List<SelectablePhaseProfile> ProjectPhases { get; set; } = new List<SelectablePhaseProfile>();

        /// <summary>
        /// The General group keeps only phases; it has no level or scope-box lists of its own.
        /// </summary>
        public List<SelectablePhaseProfile> GeneralPhases { get; set; } = new List<SelectablePhaseProfile>();
        public List<SelectableLevelProfile> ProjectLevels { get; set; } = new List<SelectableLevelProfile>();
        public List<SelectableScopeBoxProfile> ProjectScopeBoxes { get; set; } = new List<SelectableScopeBoxProfile>();

        public List<ViewSheetRuleProfile> LevelRules { get; set; } = new List<ViewSheetRuleProfile>();

        public List<ViewSheetRuleProfile> ProjectRules { get; set; } = new List<ViewSheetRuleProfile>();
        public List<ViewSheetRuleProfile> GeneralRules { get; set; } = new List<ViewSheetRuleProfile>();

        public GlobalApplyProfile GlobalApply { get; set; } = new GlobalApplyProfile();

        public bool CreateViewsEnabled { get; set; } = true;
        public bool CreateSheetsEnabled { get; set; } = true;

        /// <summary>
        /// Floor-plan and ceiling-plan template matrices are kept apart, each as a flat list of
        /// cells.
        /// </summary>
        public List<FirstTemplateMatrixCellProfile> FloorPlanFirstTemplateCells { get; set; } = new List<FirstTemplateMatrixCellProfile>();

        public List<FirstTemplateMatrixCellProfile> CeilingPlanFirstTemplateCells { get; set; } = new List<FirstTemplateMatrixCellProfile>();

        public List<TreeCheckStateProfile> ProjectTreeStates { get; set; } = new List<TreeCheckStateProfile>();

        public List<TreeConfigRuleProfile> TreeConfigRules { get; set; } = new List<TreeConfigRuleProfile>();

        public List<PreviewOverrideProfile> PreviewOverrides { get; set; } = new List<PreviewOverrideProfile>();

        public List<PreviewSortRuleProfile> PreviewSortRules { get; set; } = new List<PreviewSortRuleProfile>();

        /// <summary>
        /// Defaults to true, matching the default in PreviewSortingSettings.
        /// </summary>
        public bool PreviewItemizeEveryInstance { get; set; } = true;

        public string PreviewGlobalSearchFilter { get; set; } = "";

        public List<PreviewFilterRuleProfile> PreviewFilterRules { get; set; } =
            new List<PreviewFilterRuleProfile>();
    }
}
