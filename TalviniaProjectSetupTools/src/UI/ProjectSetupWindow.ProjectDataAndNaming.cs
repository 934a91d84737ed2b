/*
 * Fills the window's bound lists from the open Revit document, seeds the default view/sheet rules,
 * and handles the naming-token editor and the preview filter and sort buttons. LoadProjectData
 * clears and refills each collection, mostly from _dataService and partly from
 * FilteredElementCollector queries. It hooks selection changes on levels and phases to
 * RebuildFirstTemplateLogicTables, and edits to level, phase and scope-box info to
 * SchedulePreviewRefresh. LoadDefaultRules reads AvailableViewTypes, LevelAvailablePhases and
 * AvailableTitleBlocks, so its defaults come out null unless those lists were filled first. The
 * naming handlers share _focusedNamingEditor and _namingUndoValue, which give a single-step undo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a tree category with one child per string and subscribes the category and each
        /// child to OnTreeCheckStateChanged, so a check change at either level reaches the same
        /// handler; an empty array gives a category with no children.
        /// </summary>
        private TreeItemViewModel CreateCategoryNode(string name, TreeItemViewModel parent, string[] children)
        {
            var cat = new TreeItemViewModel(name, parent);
            cat.CheckStateChanged += OnTreeCheckStateChanged;
            foreach (var child in children)
            {
                var item = new TreeItemViewModel(child, cat);
                item.CheckStateChanged += OnTreeCheckStateChanged;
                cat.Children.Add(item);
            }
            return cat;
        }

        /// <summary>
        /// Clears each target collection before refilling it, so calling this again rebuilds the
        /// lists instead of appending duplicates. Level and phase entries get separate
        /// SelectableLevel/SelectablePhase wrappers per list, built from the same info object.
        /// </summary>
        private void LoadProjectData()
        {
            LevelAvailableLevels.Clear();
            ProjectAvailableLevels.Clear();

            var levels = _dataService.GetLevels(_doc);
            foreach (var level in levels)
            {
                // The display name defaults to the upper-cased Revit name, for example "Level 1"
                // becomes "LEVEL 1"; a null name gives an empty string.
                level.CustomName = (level.Name ?? "").ToUpper();
                LevelAvailableLevels.Add(new SelectableLevel(level));
                ProjectAvailableLevels.Add(new SelectableLevel(level));
            }

            // A selection change in either level list rebuilds the template logic tables, but only
            // edits to the level-tab entries' info schedule a preview refresh.
            foreach (var level in LevelAvailableLevels.Concat(ProjectAvailableLevels))
            {
                level.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(SelectableLevel.IsSelected))
                        RebuildFirstTemplateLogicTables();
                };
            }

            foreach (var level in LevelAvailableLevels)
            {
                level.Info.PropertyChanged += (s, e) => SchedulePreviewRefresh();
            }

            LevelAvailablePhases.Clear();
            ProjectAvailablePhases.Clear();
            GeneralAvailablePhases.Clear();
            var phases = _dataService.GetPhases(_doc);
            // Checks Name and OriginalName case-insensitively for "Demo". If neither matches, a
            // Demo phase with Id -200 is appended so a demo option is always listed; its
            // non-positive Id leaves it unchecked on the level tab (see below).
            bool hasDemo = phases.Any(p =>
                string.Equals(p.Name, "Demo", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.OriginalName, "Demo", System.StringComparison.OrdinalIgnoreCase));
            if (!hasDemo)
            {
                phases.Add(new PhaseInfo
                {
                    Id = -200,
                    Name = "Demo",
                    OriginalName = "Demo",
                    CustomName = "DEMO",
                    PhaseCode = "D",
                    PhaseFilter = "Show Previous + Demo"
                });
            }

            // Backfills a missing OriginalName from Name, or else from CustomName, so later
            // matching on OriginalName has a value; null entries are skipped here.
            foreach (var info in phases)
            {
                if (info == null)
                    continue;
                if (string.IsNullOrWhiteSpace(info.OriginalName))
                {
                    if (!string.IsNullOrWhiteSpace(info.Name))
                        info.OriginalName = info.Name;
                    else if (!string.IsNullOrWhiteSpace(info.CustomName))
                        info.OriginalName = info.CustomName;
                }
            }

            // Branches are tested in order: "Existing" (case-insensitive), then a Name containing
            // "New" or "Construction" (case-sensitive Contains), then Demo/Demolition, else the
            // upper-cased name. For example, "New Construction" gets CustomName "NEW" and filter
            // "Show Previous + New", while "Existing" gets an empty CustomName, "Show All", and is
            // unchecked on the level tab.
            foreach (var phase in phases)
            {
                var levelSp = new SelectablePhase(phase);
                if (string.Equals(phase.Name, "Existing", System.StringComparison.OrdinalIgnoreCase))
                {
                    levelSp.IsSelected = false;
                    phase.PhaseFilter = "Show All";
                    phase.CustomName = "";
                }
                else if ((phase.Name ?? "").Contains("New") || (phase.Name ?? "").Contains("Construction"))
                {
                    phase.CustomName = "NEW";
                    phase.PhaseFilter = "Show Previous + New";
                }
                else if (
                    string.Equals(phase.Name, "Demo", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(phase.OriginalName, "Demo", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(phase.Name, "Demolition", System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(phase.OriginalName, "Demolition", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(phase.OriginalName))
                        phase.OriginalName = !string.IsNullOrWhiteSpace(phase.Name) ? phase.Name : "Demo";
                    phase.CustomName = "DEMO";
                    phase.PhaseCode = "D";
                    phase.PhaseFilter = "Show Previous + Demo";
                }
                else
                {
                    phase.CustomName = (phase.Name ?? "").ToUpper();
                }

                // Phases with a non-positive Id, such as the synthetic Demo phase, start unchecked
                // on the level tab.
                if (phase.Id <= 0)
                    levelSp.IsSelected = false;

                LevelAvailablePhases.Add(levelSp);
                // Project-tab and general-tab phase wrappers always start unselected, whatever the
                // level-tab state.
                ProjectAvailablePhases.Add(new SelectablePhase(phase) { IsSelected = false });
                GeneralAvailablePhases.Add(new SelectablePhase(phase) { IsSelected = false });
            }

            // Selection changes in any of the three phase lists rebuild the template logic tables.
            foreach (var phase in LevelAvailablePhases.Concat(ProjectAvailablePhases).Concat(GeneralAvailablePhases))
            {
                phase.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(SelectablePhase.IsSelected))
                        RebuildFirstTemplateLogicTables();
                };
            }
            // Unlike levels, edits to the info of phases in all three lists schedule a preview
            // refresh.
            foreach (var phase in LevelAvailablePhases.Concat(ProjectAvailablePhases).Concat(GeneralAvailablePhases))
            {
                phase.Info.PropertyChanged += (s, e) => SchedulePreviewRefresh();
            }

            // Collects viewport type names by matching FamilyName "Viewport". A type that throws
            // is skipped by the inner catch. If the collector itself throws, the outer catch keeps
            // whatever names were gathered, and they are unsorted if the failure came before Sort.
            var viewportTypeNames = new List<string>();
            try
            {
                foreach (ElementType et in new FilteredElementCollector(_doc).OfClass(typeof(ElementType)).Cast<ElementType>())
                {
                    try
                    {
                        if (et == null) continue;
                        if (et.FamilyName == "Viewport")
                        {
                            var n = et.Name;
                            if (!string.IsNullOrWhiteSpace(n))
                                viewportTypeNames.Add(n);
                        }
                    }
                    catch { }
                }
                viewportTypeNames.Sort();
            }
            catch { }

            // Filled before scope boxes because each scope box takes the first of these titles as
            // its default.
            AvailableViewTitles.Clear();
            foreach (var n in viewportTypeNames)
            {
                AvailableViewTitles.Add(n);
            }

            LevelAvailableScopeBoxes.Clear();
            ProjectAvailableScopeBoxes.Clear();
            ScopeBoxOptions.Clear();

            AddPseudoScopeBox("Independent View", -100, "IND");

            var scopeBoxes = _dataService.GetScopeBoxes(_doc);
            foreach (var scopeInfo in scopeBoxes)
            {
                scopeInfo.CustomName = (scopeInfo.Name ?? "").ToUpper();
                // Default view title is the alphabetically first viewport type name, or an empty
                // string when the document has none.
                scopeInfo.ViewTitle = AvailableViewTitles.FirstOrDefault() ?? "";

                var sb = new SelectableScopeBox(scopeInfo);
                sb.IsSelected = false;
                LevelAvailableScopeBoxes.Add(sb);
                ProjectAvailableScopeBoxes.Add(new SelectableScopeBox(scopeInfo) { IsSelected = false });
            }

            // Gives every scope-box wrapper in both lists a name entry and preview-refresh hooks;
            // scope boxes trigger a preview refresh, not a rebuild of the template tables. Because
            // both lists wrap the same scope boxes, each name is added twice here.
            foreach (var sb in LevelAvailableScopeBoxes.Concat(ProjectAvailableScopeBoxes))
            {
                ScopeBoxOptions.Add(sb.Info.Name);
                sb.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(SelectableScopeBox.IsSelected))
                        SchedulePreviewRefresh();
                };
                sb.Info.PropertyChanged += (s, e) => SchedulePreviewRefresh();
            }

            AvailableViewTemplates.Clear();
            var templates = _dataService.GetViewTemplates(_doc);
            foreach (var template in templates)
            {
                AvailableViewTemplates.Add(template);
            }

            FloorPlanTemplates.Clear();
            CeilingPlanTemplates.Clear();
            ThreeDTemplates.Clear();
            // One template can land in several lists. Floor plan matches on ViewTemplateKind or on
            // ViewType text containing both "Floor" and "Plan"; ceiling matches any ViewType
            // containing "Ceiling"; 3D matches "ThreeD" or any text containing "Three".
            foreach (var template in AvailableViewTemplates)
            {
                var viewType = template.ViewType ?? "";
                if (ViewTemplateKind.Matches(template, "FloorPlan") || viewType == "FloorPlan" || (viewType.Contains("Floor") && viewType.Contains("Plan")))
                    FloorPlanTemplates.Add(template);
                if (viewType.Contains("Ceiling"))
                    CeilingPlanTemplates.Add(template);
                if (viewType.Contains("Three") || viewType == "ThreeD")
                    ThreeDTemplates.Add(template);
            }

            AvailableTitleBlocks.Clear();
            var tbs = _dataService.GetTitleBlocks(_doc);
            foreach (var tb in tbs)
            {
                AvailableTitleBlocks.Add(tb);
            }

            AvailableTextNoteTypes.Clear();
            var tnts = _dataService.GetTextNoteTypes(_doc);
            foreach (var tnt in tnts)
            {
                AvailableTextNoteTypes.Add(tnt);
            }

            // Picks the first text note type only when no positive id is already chosen, so an
            // existing matchline tag selection is kept.
            if (SelectedMatchlineTagId <= 0 && AvailableTextNoteTypes.Count > 0)
                SelectedMatchlineTagId = AvailableTextNoteTypes[0].Id;

            AvailableLineStyles.Clear();
            var styles = _dataService.GetLineStyles(_doc);
            foreach (var s in styles)
            {
                AvailableLineStyles.Add(s);
            }

            // Each of the drafting, schedule and legend lists starts with a "<None>" entry (Id
            // -1). Detail groups are then appended with a "[Group] " prefix and ElementKind
            // "Detail Group", so groups can be picked in place of a view. Detail groups are
            // fetched again for each list, giving each list its own RevitViewInfo objects.
            AvailableDraftingViews.Clear();
            AvailableDraftingViews.Add(new RevitViewInfo { Name = "<None>", Id = -1, ElementKind = string.Empty });
            foreach (var dv in _dataService.GetDraftingViews(_doc))
            {
                dv.ElementKind = "Drafting View";
                AvailableDraftingViews.Add(dv);
            }
            foreach (var g in _dataService.GetDetailGroups(_doc))
            {
                AvailableDraftingViews.Add(new RevitViewInfo { Id = g.Id, Name = "[Group] " + g.Name, ElementKind = "Detail Group" });
            }

            AvailableSchedules.Clear();
            AvailableSchedules.Add(new RevitViewInfo { Name = "<None>", Id = -1, ElementKind = string.Empty });
            foreach (var sch in _dataService.GetSchedules(_doc))
            {
                sch.ElementKind = "Schedule";
                AvailableSchedules.Add(sch);
            }
            foreach (var g in _dataService.GetDetailGroups(_doc))
            {
                AvailableSchedules.Add(new RevitViewInfo { Id = g.Id, Name = "[Group] " + g.Name, ElementKind = "Detail Group" });
            }

            AvailableLegends.Clear();
            AvailableLegends.Add(new RevitViewInfo { Name = "<None>", Id = -1, ElementKind = string.Empty });
            foreach (var leg in _dataService.GetLegends(_doc))
            {
                leg.ElementKind = "Legend";
                AvailableLegends.Add(leg);
            }
            foreach (var g in _dataService.GetDetailGroups(_doc))
            {
                AvailableLegends.Add(new RevitViewInfo { Id = g.Id, Name = "[Group] " + g.Name, ElementKind = "Detail Group" });
            }

            AvailablePlaceableElements.Clear();
            foreach (var e in _dataService.GetAllPlaceableElements(_doc))
            {
                AvailablePlaceableElements.Add(e);
            }

            AvailableViewTypes.Clear();
            var vfts = _dataService.GetViewFamilyTypes(_doc);
            foreach (var vft in vfts)
            {
                AvailableViewTypes.Add(vft);
            }

            LoadProjectScaleOptions();

            // Phase filter names come straight from the document and are sorted. "None" is put
            // first unless the document already has a filter with that exact name; if collection
            // throws, the list still gets "None" plus whatever names were read.
            var filterNames = new List<string>();
            try
            {
                foreach (PhaseFilter pf in new FilteredElementCollector(_doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>())
                {
                    if (pf != null && !string.IsNullOrWhiteSpace(pf.Name))
                        filterNames.Add(pf.Name);
                }
                filterNames.Sort();
            }
            catch { }

            AvailablePhaseFilters.Clear();
            if (!filterNames.Contains("None"))
                AvailablePhaseFilters.Add("None");
            foreach (string fn in filterNames)
            {
                AvailablePhaseFilters.Add(fn);
            }

            // Rebuilds the scope-box name options from the level-tab list alone, replacing the
            // list filled above that held each name once per list.
            ScopeBoxOptions.Clear();
            foreach (var sb in LevelAvailableScopeBoxes)
            {
                ScopeBoxOptions.Add(sb.Info.Name);
            }

            // Binds the main grids to the level-tab collections, then builds the tables once for
            // the initial selection, since the hooks above only fire on later changes.
            dgLevels.ItemsSource = LevelAvailableLevels;
            dgPhases.ItemsSource = LevelAvailablePhases;
            dgScopeBoxes.ItemsSource = LevelAvailableScopeBoxes;

            RebuildFirstTemplateLogicTables();
        }

        /// <summary>
        /// Seeds level, project and general rules per discipline letter. Level rules take
        /// sub-discipline and rule-number strings, for example "E","2","2" for the lighting ceiling
        /// plan.
        /// </summary>
        private void LoadDefaultRules()
        {
            var defaultViewRule = string.Empty;
            var defaultSheetNumberRule = "{D}-{#}{LEVELCODE}";
            var defaultSheetNameRule = "{NAME}";

            AddLevelRule("A", "1", "1", "FLOOR PLAN", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddLevelRule("A", "2", "1", "CEILING PLAN", "ReflectedCeilingPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddGeneralRule("A", "SECTION", "Section", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddLevelRule("A", "1", "2", "ENLARGED PLAN", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddProjectRule("A", "3D VIEW", "ThreeD", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddGeneralRule("A", "ELEVATION", "Elevation", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);

            AddLevelRule("S", "1", "1", "STRUCTURAL PLAN", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddGeneralRule("S", "SECTION", "Section", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);

            AddLevelRule("M", "1", "1", "MECHANICAL DUCTWORK", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddGeneralRule("M", "SECTION", "Section", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);

            AddLevelRule("E", "1", "1", "ELECTRICAL POWER", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddLevelRule("E", "2", "1", "ELECTRICAL LIGHTING", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);
            AddLevelRule("E", "2", "2", "ELECTRICAL LIGHTING CEILING", "ReflectedCeilingPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);

            AddLevelRule("P", "1", "1", "PLUMBING OVERALL", "FloorPlan", defaultViewRule, defaultSheetNumberRule, defaultSheetNameRule);

            // Built directly rather than through AddProjectRule, so it gets no phase, title block
            // or scope-box mode. Its view type is matched by the exact name "3D view" and stays
            // null if no such type exists.
            var electrical3DRule = new ViewSheetRule
            {
                Discipline = "E",
                SubDiscipline = "3D",
                ViewGroup = "3D OVERVIEW",
                Use = true,
                RevitViewType = AvailableViewTypes.FirstOrDefault(v => v.Name == "3D view")
            };
            ProjectRules.Add(electrical3DRule);

            // Cover sheet rule has no view type and CreateView false, so it describes a sheet
            // without a generated view.
            var coverSheetRule = new ViewSheetRule
            {
                Discipline = "G",
                ViewGroup = "COVER SHEET",
                CreateView = false
            };
            GeneralRules.Add(coverSheetRule);
        }

        /// <summary>
        /// Maps the search key to a suggested view type name. "FloorPlan" becomes "Structural Plan"
        /// for discipline "S" and "Floor Plan" otherwise; "ReflectedCeilingPlan" becomes "Ceiling
        /// Plan"; "ThreeD" becomes "3D view"; "Section" and "Elevation" become "Building Section";
        /// anything else passes through unchanged. FindViewFamilyType then resolves the actual type
        /// using the rule name and discipline.
        /// </summary>
        private void AddLevelRule(string disc, string type, string num, string name, string viewFamilySearch, string viewRule, string sheetNumberRule, string sheetNameRule)
        {
            var suggestedType = viewFamilySearch == "FloorPlan" ? (disc == "S" ? "Structural Plan" : "Floor Plan") :
                                (viewFamilySearch == "ReflectedCeilingPlan" ? "Ceiling Plan" :
                                (viewFamilySearch == "ThreeD" ? "3D view" : (viewFamilySearch == "Section" || viewFamilySearch == "Elevation" ? "Building Section" : viewFamilySearch)));

            var defaultVft = FindViewFamilyType(suggestedType, name, disc);

            // Defaults to the first level-tab phase and first title block (null if either list is
            // empty) and to the "Independent View" scope-box mode.
            LevelRules.Add(new ViewSheetRule
            {
                Discipline = disc,
                SubDiscipline = type,
                RuleNumber = num,
                ViewGroup = name,
                RevitViewType = defaultVft,
                Phase = LevelAvailablePhases.FirstOrDefault()?.Info,
                TitleBlock = AvailableTitleBlocks.FirstOrDefault(),
                ScopeBoxMode = "Independent View",
                Use = true
            });
        }

        /// <summary>
        /// Project rules use a narrower mapping: only "ThreeD" and "Section" are translated, and no
        /// sub-discipline or rule number is set.
        /// </summary>
        private void AddProjectRule(string disc, string name, string viewFamilySearch, string viewRule, string sheetNumberRule, string sheetNameRule)
        {
            var suggestedType = viewFamilySearch == "ThreeD" ? "3D view" : (viewFamilySearch == "Section" ? "Building Section" : viewFamilySearch);
            var defaultVft = FindViewFamilyType(suggestedType, name, disc);
            ProjectRules.Add(new ViewSheetRule
            {
                Discipline = disc,
                ViewGroup = name,
                RevitViewType = defaultVft,
                Phase = LevelAvailablePhases.FirstOrDefault()?.Info,
                TitleBlock = AvailableTitleBlocks.FirstOrDefault(),
                ScopeBoxMode = "Independent View",
                Use = true
            });
        }

        /// <summary>
        /// Both "Section" and "Elevation" map to "Building Section". The rule's SheetNumberRule is
        /// set to the discipline letter, so the architectural section rule gets "A".
        /// </summary>
        private void AddGeneralRule(string disc, string name, string viewFamilySearch, string viewRule, string sheetNumberRule, string sheetNameRule)
        {
            var suggestedType = viewFamilySearch == "Section" ? "Building Section" : (viewFamilySearch == "Elevation" ? "Building Section" : viewFamilySearch);
            var defaultVft = FindViewFamilyType(suggestedType, name, disc);

            GeneralRules.Add(new ViewSheetRule
            {
                Discipline = disc,
                ViewGroup = name,
                RevitViewType = defaultVft,
                Phase = LevelAvailablePhases.FirstOrDefault()?.Info,
                TitleBlock = AvailableTitleBlocks.FirstOrDefault(),
                ScopeBoxMode = "Independent View",
                Use = true,
                SheetNumberRule = disc
            });
        }

        /// <summary>
        /// Delegates to the shared multi-edit selection handler so rule grids get the same
        /// multi-row editing behaviour.
        /// </summary>
        private void RuleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MultiEditDataGrid_SelectionChanged(sender, e);
        }

        /// <summary>
        /// Remembers the last focused token editor. It is not cleared when focus leaves, so
        /// clicking a token button afterwards still targets that editor.
        /// </summary>
        private void TokenNamingEditor_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TokenNamingEditor editor)
                _focusedNamingEditor = editor;
        }

        private void RuleTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Tag takes priority over Content. A button showing "Level" with Tag "{LEVEL}" inserts
        /// "{LEVEL}"; with no tag, the displayed text is inserted, and null content gives an empty
        /// string.
        /// </summary>
        private string GetTokenFromButton(Button btn)
        {
            var tag = btn.Tag as string;
            if (!string.IsNullOrEmpty(tag))
                return tag;
            return btn.Content?.ToString() ?? "";
        }

        /// <summary>
        /// Falls back to the sheet-number editor when no naming editor has had focus. The text
        /// before insertion is saved for the undo button, and focus is returned to the editor so
        /// typing can continue.
        /// </summary>
        private void Token_Click(object sender, RoutedEventArgs e)
        {
            var active = _focusedNamingEditor ?? txtSheetNumber;
            if (sender is Button btn && active != null)
            {
                var tok = GetTokenFromButton(btn);
                _namingUndoValue = active.Text ?? "";
                active.InsertToken(tok);
                active.Focus();
            }
        }

        /// <summary>
        /// Saves the text before clearing so the undo button can bring it back.
        /// </summary>
        private void BtnClearNaming_Click(object sender, RoutedEventArgs e)
        {
            var active = _focusedNamingEditor ?? txtSheetNumber;
            if (active != null)
            {
                _namingUndoValue = active.Text ?? "";
                active.ClearText();
            }
        }

        /// <summary>
        /// Swaps the current text with the saved one, so pressing undo twice restores the edit. The
        /// saved value is not tied to an editor: it is whatever the last insert, clear or undo
        /// stored, even if that was in another editor.
        /// </summary>
        private void BtnUndoNaming_Click(object sender, RoutedEventArgs e)
        {
            var active = _focusedNamingEditor ?? txtSheetNumber;
            if (active != null)
            {
                var cur = active.Text ?? "";
                active.SetTextPreserveUndo(_namingUndoValue);
                _namingUndoValue = cur;
            }
        }

        private void CmbNamingTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void TxtNamingValue_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void TokenButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void TokenButton_MouseMove(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Marking every drag event on rule text boxes as handled stops the text box's own
        /// drag-and-drop from running, so nothing can be dropped into them.
        /// </summary>
        private void RuleTextBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void RuleTextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void RuleTextBox_PreviewDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void RuleTextBox_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }
        /// <summary>
        /// Passes true to force a refresh from the current tree checks, rather than waiting for a
        /// scheduled refresh.
        /// </summary>
        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            RefreshPreviewFromCurrentTreeState(true);
        }

        /// <summary>
        /// Placeholder rows and items that are not rules are always shown; real rules appear only
        /// while enabled in the tree.
        /// </summary>
        private bool RuleFilter(object item)
        {
            if (item is ViewSheetRule rule)
            {
                if (IsPlaceholderRow(rule))
                    return true;
                return IsRuleEnabledInTree(rule);
            }
            return true;
        }

        /// <summary>
        /// A blank filter matches everything; otherwise it is a case-insensitive substring test on
        /// the trimmed filter. For example, value "A-101" with filter " a-1 " matches, and a null
        /// value matches only a blank filter.
        /// </summary>
        private bool MatchesFilter(string value, string filter)
        {
            if (String.IsNullOrWhiteSpace(filter)) return true;
            if (value == null) value = "";
            return value.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void RefreshPreviewViewFilter()
        {
            PreviewItemsView?.Refresh();
        }

        /// <summary>
        /// Settings are replaced and the view re-filtered only when the dialog returns OK;
        /// cancelling leaves the previous filters in place.
        /// </summary>
        private void BtnPreviewFiltering_Click(object sender, RoutedEventArgs e)
        {
            var win = new PreviewFilteringWindow(PreviewFilteringSettings, PreviewFilterFields, PreviewFilterOperators)
            {
                Owner = this
            };
            if (win.ShowDialog() == true)
            {
                PreviewFilteringSettings = win.Settings;
                RefreshPreviewViewFilter();
            }
        }

        /// <summary>
        /// Resets to six empty filter rows using the "Contains" operator; the operator is null if
        /// no operator has that key.
        /// </summary>
        private void BtnClearPreviewFilters_Click(object sender, RoutedEventArgs e)
        {
            PreviewGlobalSearchFilter = "";
            PreviewFilteringSettings.FilterRules.Clear();
            var containsOp = PreviewFilterOperators.FirstOrDefault(o => o.OperatorKey == "Contains");
            for (int i = 0; i < 6; i++)
            {
                PreviewFilteringSettings.FilterRules.Add(new PreviewFilterRule { SelectedOperator = containsOp });
            }
            RefreshPreviewViewFilter();
        }

        private void BtnSortPreviewBySheetNo_Click(object sender, RoutedEventArgs e)
        {
            ResetPreviewSortingToSheetNo();
        }

        private void BtnResetPreviewSorting_Click(object sender, RoutedEventArgs e)
        {
            ResetPreviewSortingToSheetNo();
        }

        /// <summary>
        /// Leaves four sort rules: sheet number ascending without header or blank line, followed by
        /// three empty rules. It also turns itemizing back on before reapplying the sort; both sort
        /// buttons share this reset.
        /// </summary>
        private void ResetPreviewSortingToSheetNo()
        {
            PreviewSortingSettings.SortRules.Clear();
            var snField = PreviewSortFields.FirstOrDefault(f => f.PropertyName == "SheetNumber");
            var r0 = new PreviewSortRule
            {
                SelectedField = snField,
                IsAscending = true,
                ShowHeader = false,
                BlankLine = false
            };
            PreviewSortingSettings.SortRules.Add(r0);
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule());
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule());
            PreviewSortingSettings.SortRules.Add(new PreviewSortRule());
            PreviewSortingSettings.ItemizeEveryInstance = true;
            ApplyDefaultPreviewSort();
        }

        /// <summary>
        /// Only on OK are the dialog's settings adopted and the sort reapplied.
        /// </summary>
        private void BtnPreviewSortingGrouping_Click(object sender, RoutedEventArgs e)
        {
            var win = new PreviewSortingWindow(PreviewSortingSettings, PreviewSortFields)
            {
                Owner = this
            };
            if (win.ShowDialog() == true)
            {
                PreviewSortingSettings = win.Settings;
                ApplyDefaultPreviewSort();
            }
        }
    }
}
