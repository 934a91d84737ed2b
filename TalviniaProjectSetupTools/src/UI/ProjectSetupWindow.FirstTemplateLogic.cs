/*
 * Builds two grids that let the user pick a first view template for floor plans and for ceiling
 * plans, then applies those picks to preview items. In each grid, rows are levels and columns are
 * phase and discipline pairs, plus site plan columns on the floor grid. The rebuild keeps earlier
 * picks by string key and then lays out the grid columns, where each ComboBox column binds to a
 * row's cell by its position. Keys from BuildFirstTemplateKey connect the two sides: cells get a
 * key when they are built, preview items get one in AssignFirstTemplateLogicKeys, and
 * ApplyFirstTemplateLogic looks each item up among the cell picks. A pick the user makes in a grid
 * queues a preview refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow
    {
        /// <summary>
        /// Rebuilds both column lists and both row lists from scratch and carries the user's picks
        /// across the rebuild by key. The columns must be complete before any row is built, because
        /// cells are created in column order and the grid binds column i to Cells[i].
        /// </summary>
        private void RebuildFirstTemplateLogicTables()
        {
            // Takes a snapshot of the current picks, as key to template id, before clearing. After
            // the rebuild, a cell with the same level, phase, discipline and view kind gets its
            // old template back. Picks for levels, phases or disciplines that are gone are
            // dropped.
            var oldFloor = SelectedTemplateMap(
                FloorPlanTemplateLogicRows.SelectMany(r => r.Cells));

            var oldCeiling = SelectedTemplateMap(
                CeilingPlanTemplateLogicRows.SelectMany(r => r.Cells));

            FloorPlanTemplateLogicColumns.Clear();
            CeilingPlanTemplateLogicColumns.Clear();
            FloorPlanTemplateLogicRows.Clear();
            CeilingPlanTemplateLogicRows.Clear();

            // Selected levels are used. When none are selected, every level with info becomes a
            // row, so an empty selection still gives a full table. Phases below follow the same
            // rule.
            var levels = LevelAvailableLevels
                .Where(x => x.IsSelected)
                .Select(x => x.Info)
                .Where(x => x != null)
                .ToList();

            if (!levels.Any())
            {
                levels = LevelAvailableLevels
                    .Select(x => x.Info)
                    .Where(x => x != null)
                    .ToList();
            }

            var phases = LevelAvailablePhases
                .Where(p => p.IsSelected)
                .Select(p => p.Info)
                .Where(p => p != null)
                .ToList();

            if (!phases.Any())
            {
                phases = LevelAvailablePhases
                    .Select(p => p.Info)
                    .Where(p => p != null)
                    .ToList();
            }

            // The order of disciplines in the tree becomes the column order within each phase.
            var disciplines = GetCheckedNonGeneralDisciplines();
            // All demo phases share one DEMO column, so only the first demo phase creates it.
            bool demoColumnCreated = false;

            foreach (var phase in phases)
            {
                bool isDemo = IsDemoPhase(phase);

                // The header name falls back from custom name to name to original name, skipping
                // blank values, and ends at the literal Phase.
                string phaseName =
                    !string.IsNullOrWhiteSpace(phase.CustomName)
                        ? phase.CustomName
                        : !string.IsNullOrWhiteSpace(phase.Name)
                            ? phase.Name
                            : !string.IsNullOrWhiteSpace(phase.OriginalName)
                                ? phase.OriginalName
                                : "Phase";

                if (isDemo)
                {
                    if (!demoColumnCreated)
                    {
                        // The DEMO column uses the fixed phase id -200 and an empty discipline
                        // code. AssignFirstTemplateLogicKeys gives demo items the same values, so
                        // their keys meet this column. The same instance is added to both the
                        // floor and ceiling lists.
                        var demoColumn = new FirstViewTemplateColumnInfo
                        {
                            Header = "DEMO",
                            Key = BuildFirstTemplateKey(
                                0,
                                -200L,
                                string.Empty,
                                "COLUMN"),

                            PhaseId = -200L,
                            PhaseName = "DEMO",
                            DisciplineCode = string.Empty,
                            DisciplineName = string.Empty,
                            IsDemoPhase = true
                        };

                        FloorPlanTemplateLogicColumns.Add(demoColumn);
                        CeilingPlanTemplateLogicColumns.Add(demoColumn);

                        demoColumnCreated = true;
                    }

                    continue;
                }

                // Each non-demo phase gets one column per discipline. For example, two phases and
                // three disciplines give six columns, each added to both the floor and ceiling
                // lists.
                foreach (var discipline in disciplines)
                {
                    var column = new FirstViewTemplateColumnInfo
                    {
                        Header = phaseName + " - " + discipline.Name,
                        Key = BuildFirstTemplateKey(
                            0,
                            phase.Id,
                            discipline.Code,
                            "COLUMN"),

                        PhaseId = phase.Id,
                        PhaseName = phaseName,
                        DisciplineName = discipline.Name,
                        DisciplineCode = discipline.Code,
                        IsDemoPhase = false
                    };

                    FloorPlanTemplateLogicColumns.Add(column);
                    CeilingPlanTemplateLogicColumns.Add(column);
                }
            }

            // Site plan columns come from the project phases and are added to the floor plan list
            // only, so ceiling rows have no site plan cells.
            var projectPhases = GetEffectiveProjectPhases();

            // One Demo Site Plan column covers any number of demo project phases. It is keyed with
            // -200 and SITEPLAN to match demo project floor plan items.
            if (projectPhases.Any(p => IsDemoPhase(p)))
            {
                FloorPlanTemplateLogicColumns.Add(
                    new FirstViewTemplateColumnInfo
                    {
                        Header = "Demo Site Plan",
                        Key = BuildFirstTemplateKey(
                            0,
                            -200L,
                            "SITEPLAN",
                            "COLUMN"),

                        PhaseId = -200L,
                        PhaseName = "DEMO",
                        DisciplineName = "Site Plan",
                        DisciplineCode = "SITEPLAN",
                        IsDemoPhase = true
                    });
            }

            foreach (var projectPhase in projectPhases)
            {
                if (IsDemoPhase(projectPhase))
                    continue;

                string sitePhaseName =
                    !string.IsNullOrWhiteSpace(projectPhase.CustomName)
                        ? projectPhase.CustomName
                        : !string.IsNullOrWhiteSpace(projectPhase.Name)
                            ? projectPhase.Name
                            : projectPhase.OriginalName ?? "Phase";

                FloorPlanTemplateLogicColumns.Add(
                    new FirstViewTemplateColumnInfo
                    {
                        Header = sitePhaseName + " Site Plan",
                        Key = BuildFirstTemplateKey(
                            0,
                            projectPhase.Id,
                            "SITEPLAN",
                            "COLUMN"),

                        PhaseId = projectPhase.Id,
                        PhaseName = sitePhaseName,
                        DisciplineName = "Site Plan",
                        DisciplineCode = "SITEPLAN",
                        IsDemoPhase = false
                    });
            }

            // Each level gives one floor row and one ceiling row. Their cells differ only in view
            // kind, the columns they follow and the template list they offer.
            foreach (var level in levels)
            {
                var floorRow = new FirstViewTemplateLogicRow
                {
                    LevelName = level.Name,
                    LevelId = level.Id
                };

                var ceilingRow = new FirstViewTemplateLogicRow
                {
                    LevelName = level.Name,
                    LevelId = level.Id
                };

                foreach (var col in FloorPlanTemplateLogicColumns)
                {
                    // The cell key holds the real level id and view kind, unlike the column's own
                    // key, which uses level 0 and COLUMN. For level 12 on the DEMO column it reads
                    // FloorPlan|L:12|P:-200|D: followed by the normalized empty code. Demo columns
                    // already hold -200, so both branches give the same id.
                    var key = BuildFirstTemplateKey(
                        level.Id,
                        col.IsDemoPhase ? -200L : col.PhaseId,
                        col.DisciplineCode,
                        "FloorPlan");

                    // On a miss, TryGetValue leaves existingTemplateId at 0, which the check below
                    // treats as no pick.
                    oldFloor.TryGetValue(key, out long existingTemplateId);

                    var cell = new FirstViewTemplateLogicCell
                    {
                        Key = key,
                        LevelId = level.Id,
                        LevelName = level.Name,

                        PhaseId = col.PhaseId,
                        PhaseName = col.PhaseName,

                        DisciplineName = col.DisciplineName,
                        DisciplineCode = col.DisciplineCode,

                        ViewKind = "FloorPlan",
                        IsDemoPhase = col.IsDemoPhase,

                        AvailableTemplates =
                            TemplatesForLogicCell(
                                FloorPlanTemplates,
                                existingTemplateId)
                    };

                    // Only a positive id is restored. Otherwise SelectedTemplateId stays as the
                    // new cell sets it.
                    if (existingTemplateId > 0)
                        cell.SelectedTemplateId = existingTemplateId;

                    floorRow.Cells.Add(cell);
                }

                // Mirrors the floor loop, but uses the ceiling columns, the ceiling templates and
                // the CeilingPlan view kind.
                foreach (var col in CeilingPlanTemplateLogicColumns)
                {
                    var key = BuildFirstTemplateKey(
                        level.Id,
                        col.IsDemoPhase ? -200L : col.PhaseId,
                        col.DisciplineCode,
                        "CeilingPlan");

                    oldCeiling.TryGetValue(key, out long existingTemplateId);

                    var cell = new FirstViewTemplateLogicCell
                    {
                        Key = key,
                        LevelId = level.Id,
                        LevelName = level.Name,

                        PhaseId = col.PhaseId,
                        PhaseName = col.PhaseName,

                        DisciplineName = col.DisciplineName,
                        DisciplineCode = col.DisciplineCode,

                        ViewKind = "CeilingPlan",
                        IsDemoPhase = col.IsDemoPhase,

                        AvailableTemplates =
                            TemplatesForLogicCell(
                                CeilingPlanTemplates,
                                existingTemplateId)
                    };

                    if (existingTemplateId > 0)
                        cell.SelectedTemplateId = existingTemplateId;

                    ceilingRow.Cells.Add(cell);
                }

                FloorPlanTemplateLogicRows.Add(floorRow);
                CeilingPlanTemplateLogicRows.Add(ceilingRow);
            }

            // Grid columns are rebuilt last, since their Cells[i] bindings depend on the final
            // column count and order.
            BuildFirstTemplateLogicGridColumns();
        }

        /// <summary>
        /// Gives each cell its own list, so adding a kept template for one cell does not change the
        /// others, and drops null entries. If the restored pick, such as template 501, is not in
        /// the source list, it is looked up in AvailableViewTemplates and put first, so the
        /// ComboBox can still select it by Id. If it is not found there either, the list is
        /// returned without it.
        /// </summary>
        private ObservableCollection<ViewTemplateInfo> TemplatesForLogicCell(
    ObservableCollection<ViewTemplateInfo> source,
    long selectedId)
        {
            var result = new ObservableCollection<ViewTemplateInfo>();

            if (source != null)
            {
                foreach (var t in source)
                {
                    if (t != null)
                        result.Add(t);
                }
            }

            if (
                selectedId > 0 &&
                !result.Any(t => t.Id == selectedId))
            {
                var existing = AvailableViewTemplates.FirstOrDefault(
                    t => t != null && t.Id == selectedId);

                if (existing != null)
                    result.Insert(0, existing);
            }

            return result;
        }
        /// <summary>
        /// Keys are plain strings: level 12, phase 34 and FloorPlan give FloorPlan|L:12|P:34|D:
        /// followed by the normalized discipline code. A cell and a preview item match only when
        /// all four parts agree, including the exact spelling of the view kind.
        /// </summary>
        private string BuildFirstTemplateKey(
            long levelId,
            long phaseId,
            string disciplineCode,
            string viewKind)
        {
            return
                viewKind +
                "|L:" + levelId +
                "|P:" + phaseId +
                "|D:" + NormalizeDisciplineCode(disciplineCode);
        }

        /// <summary>
        /// Gives each preview item the key of the grid cell that should supply its template. It
        /// also writes the resolved level, phase, view kind and discipline back onto the item. Null
        /// items, items without a rule and general sheets are skipped and keep whatever key they
        /// had.
        /// </summary>
        private void AssignFirstTemplateLogicKeys(
    List<PreviewItem> items)
        {
            if (items == null)
                return;

            foreach (var item in items)
            {
                if (item == null ||
                    item.Rule == null ||
                    item.IsGeneralSheet)
                {
                    continue;
                }

                // The level id comes from the item when positive, then from its level, then from
                // the rule's target level, and is 0 otherwise. A value of 0 is not written back
                // below.
                var levelId =
                    item.LevelId > 0
                        ? item.LevelId
                        : item.Level?.Id ??
                          item.Rule?.TargetLevel?.Id ?? 0;

                // The item's own phase id is used when it is nonzero, so a negative id such as
                // -200 is kept. Otherwise the item's phase, then the rule's phase, is used, and 0
                // if neither exists.
                var phaseId =
                    item.PhaseId != 0
                        ? item.PhaseId
                        : item.Phase?.Id ??
                          item.Rule?.Phase?.Id ?? 0;

                var viewKind =
                    ViewTemplateKind.Resolve(item);

                var discipline =
                    string.IsNullOrWhiteSpace(item.DisciplineCode)
                        ? item.Rule?.Discipline ?? string.Empty
                        : item.DisciplineCode;

                // A project rule that resolves to a floor plan is treated as a site plan and maps
                // to the SITEPLAN columns, whatever its discipline.
                var effectiveDiscipline =
                    item.IsProjectRule && string.Equals(viewKind, "FloorPlan", StringComparison.OrdinalIgnoreCase)
                        ? "SITEPLAN"
                        : discipline;

                var normalizedDiscipline =
                    NormalizeDisciplineCode(
                        item.IsProjectRule && string.Equals(viewKind, "FloorPlan", StringComparison.OrdinalIgnoreCase)
                            ? "SITEPLAN"
                            : effectiveDiscipline);

                // The phase is looked up among the level phases first and then the project phases.
                // An id found in neither is treated as not demo.
                var phase =
                    LevelAvailablePhases
                        .FirstOrDefault(
                            p => p.Info != null &&
                                 p.Info.Id == phaseId)
                        ?.Info ??
                    ProjectAvailablePhases
                        .FirstOrDefault(
                            p => p.Info != null &&
                                 p.Info.Id == phaseId)
                        ?.Info;

                bool isDemo =
                    phase != null &&
                    IsDemoPhase(phase);

                // Demo items use -200, so they land on the shared DEMO and Demo Site Plan columns
                // instead of their real phase id.
                var logicPhaseId =
                    isDemo
                        ? -200L
                        : phaseId;

                var isProjectSitePlanLogic =
                    item.IsProjectRule &&
                    string.Equals(viewKind, "FloorPlan", StringComparison.OrdinalIgnoreCase);

                var logicDisciplineCode =
                    isProjectSitePlanLogic
                        ? "SITEPLAN"
                        : normalizedDiscipline;

                // A demo item with any discipline other than SITEPLAN gets an empty code, which
                // matches the single DEMO column built with an empty discipline.
                if (isDemo)
                {
                    // Demo logic is limited to Site Plan under DEMO.
                    logicDisciplineCode =
                        string.Equals(logicDisciplineCode, "SITEPLAN", StringComparison.OrdinalIgnoreCase)
                            ? logicDisciplineCode
                            : string.Empty;
                }

                // Passing the literal FloorPlan for site plans fixes the spelling. viewKind only
                // matched it ignoring case, and the grid cell keys use this exact form.
                item.FirstTemplateLogicKey =
                    BuildFirstTemplateKey(
                        levelId,
                        logicPhaseId,
                        logicDisciplineCode,
                        isProjectSitePlanLogic ? "FloorPlan" : viewKind);

                // Only a resolved positive level overwrites the item, while the phase id is
                // written back even when it is 0.
                if (levelId > 0)
                    item.LevelId = levelId;

                item.PhaseId = phaseId;

                item.TemplateViewKind = viewKind;

                // Project site plan items keep a discipline they already had. All other items, and
                // site plan items without one, get the normalized code.
                if (!isProjectSitePlanLogic ||
                    string.IsNullOrWhiteSpace(item.DisciplineCode))
                {
                    item.DisciplineCode = normalizedDiscipline;
                }
            }
        }

        /// <summary>
        /// Reads disciplines only from the children of the first tree root, in tree order. Returns
        /// an empty list when the tree or that root is missing.
        /// </summary>
        private List<DisciplineInfoForTemplateLogic>
            GetCheckedNonGeneralDisciplines()
        {
            var result =
                new List<DisciplineInfoForTemplateLogic>();

            if (_treeRoot == null || !_treeRoot.Any())
                return result;

            var firstRoot = _treeRoot[0];

            if (firstRoot == null || firstRoot.Children == null)
                return result;

            foreach (var child in firstRoot.Children)
            {
                if (child == null)
                    continue;

                var disciplineName = child.Name ?? string.Empty;

                if (string.IsNullOrWhiteSpace(disciplineName))
                    continue;

                // Names that contain general or sheet anywhere, in any case, are left out, such as
                // General Notes or Sheet Index.
                if (disciplineName.IndexOf(
                        "general",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                if (disciplineName.IndexOf(
                        "sheet",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                // A discipline counts when it is checked or partly checked (null), or when any
                // direct child is. For example, an unchecked node with one checked child still
                // gets a column.
                bool hasChecked =
                    child.IsChecked == true ||
                    child.IsChecked == null ||
                    (child.Children != null &&
                     child.Children.Any(
                         c => c.IsChecked == true ||
                              c.IsChecked == null));

                if (!hasChecked)
                    continue;

                // The code comes from the tree config, then from the global discipline code map,
                // and finally from the name itself, so it is never blank.
                var code =
                    GetTreeConfigDValue(disciplineName);

                if (string.IsNullOrWhiteSpace(code) &&
                    GlobalRules != null &&
                    GlobalRules.DisciplineCodes != null &&
                    GlobalRules.DisciplineCodes.TryGetValue(
                        disciplineName,
                        out var mapped) &&
                    !string.IsNullOrWhiteSpace(mapped))
                {
                    code = mapped;
                }

                if (string.IsNullOrWhiteSpace(code))
                    code = disciplineName;

                // Duplicates by name or code, ignoring case, are dropped and the first one wins.
                // Two nodes mapped to the same code therefore give one column.
                if (!result.Any(
                        x => string.Equals(
                                 x.Name,
                                 disciplineName,
                                 StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(
                                 x.Code,
                                 code,
                                 StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(
                        new DisciplineInfoForTemplateLogic
                        {
                            Name = disciplineName,
                            Code = code
                        });
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the visible columns of both grids. The two calls do not depend on each other.
        /// </summary>
        private void BuildFirstTemplateLogicGridColumns()
        {
            BuildTemplateLogicGridColumns(
                dgFloorPlanTemplateLogic,
                FloorPlanTemplateLogicRows,
                FloorPlanTemplateLogicColumns);

            BuildTemplateLogicGridColumns(
                dgCeilingPlanTemplateLogic,
                CeilingPlanTemplateLogicRows,
                CeilingPlanTemplateLogicColumns);
        }

        /// <summary>
        /// Replaces the grid's columns with a read-only Levels column followed by one ComboBox
        /// column per column info, then binds the rows.
        /// </summary>
        private void BuildTemplateLogicGridColumns(
            DataGrid grid,
            ObservableCollection<FirstViewTemplateLogicRow> rows,
            ObservableCollection<FirstViewTemplateColumnInfo> columns)
        {
            grid.Columns.Clear();

            grid.Columns.Add(
                new DataGridTextColumn
                {
                    Header = "Levels",
                    Binding = new Binding("LevelName"),
                    IsReadOnly = true,
                    Width = new DataGridLength(160),
                    MinWidth = 140
                });

            for (int i = 0; i < columns.Count; i++)
            {
                var column =
                    new DataGridTemplateColumn
                    {
                        Header = columns[i].Header,
                        Width = new DataGridLength(160),
                        MinWidth = 140
                    };

                var factory =
                    new FrameworkElementFactory(
                        typeof(ComboBox));

                // The index i is fixed into the binding path when the column is built, so column i
                // shows the i-th cell of each row. Each row's cell list must follow the column
                // order exactly.
                factory.SetBinding(
                    ItemsControl.ItemsSourceProperty,
                    new Binding(
                        "Cells[" + i + "].AvailableTemplates"));

                factory.SetValue(
                    ItemsControl.DisplayMemberPathProperty,
                    "Name");

                factory.SetValue(
                    Selector.SelectedValuePathProperty,
                    "Id");

                // A two-way binding with the PropertyChanged trigger writes the picked template id
                // into the cell as soon as the selection changes. The selection maps in this file
                // are later built from those cells.
                factory.SetBinding(
                    Selector.SelectedValueProperty,
                    new Binding(
                        "Cells[" + i + "].SelectedTemplateId")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger =
                            UpdateSourceTrigger.PropertyChanged
                    });

                factory.SetValue(
                    ItemsControl.IsTextSearchEnabledProperty,
                    true);

                factory.SetValue(
                    FrameworkElement.MinWidthProperty,
                    130d);

                // Every ComboBox created from this template shares this one handler.
                factory.AddHandler(
                    Selector.SelectionChangedEvent,
                    new SelectionChangedEventHandler(
                        FirstTemplateLogicCombo_SelectionChanged));

                column.CellTemplate =
                    new DataTemplate
                    {
                        VisualTree = factory
                    };

                grid.Columns.Add(column);
            }

            // The ItemsSource is set after the columns exist, so the rows show in the new layout.
            grid.ItemsSource = rows;
        }

        /// <summary>
        /// Turns a user's template pick into a preview refresh without switching tabs.
        /// </summary>
        private void FirstTemplateLogicCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!IsFirstTemplateLogicEnabled || !IsLoaded)
                return;

            // Do not respond to programmatic/grid-load selection changes.
            // The template logic grids are rebuilt when phases/disciplines change,
            // and WPF can emit temporary SelectionChanged events during that rebuild.
            if (sender is ComboBox combo)
            {
                // Only a combo with its drop-down open or keyboard focus inside counts as user
                // input.
                if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin)
                    return;
            }

            // A change that only clears the selection, with nothing added, does not trigger a
            // refresh.
            if (e.AddedItems == null || e.AddedItems.Count == 0)
                return;

            // Background priority lets pending data binding work finish first, so the refresh sees
            // the new id in the cell. Each quick pick queues its own refresh.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshPreviewFromCurrentTreeState(
                    switchToPreviewTab: false);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets the first template of each floor or ceiling plan preview item from the grid picks.
        /// Does nothing while the feature is off or the list is empty.
        /// </summary>
        private void ApplyFirstTemplateLogic(
            List<PreviewItem> items)
        {
            if (!IsFirstTemplateLogicEnabled ||
                items == null ||
                !items.Any())
            {
                return;
            }

            // Keys must be assigned first, because the lookups below read FirstTemplateLogicKey.
            AssignFirstTemplateLogicKeys(items);

            // The maps hold the current grid picks and are built once for all items.
            var floor =
                SelectedTemplateMap(
                    FloorPlanTemplateLogicRows.SelectMany(
                        r => r.Cells));

            var ceiling =
                SelectedTemplateMap(
                    CeilingPlanTemplateLogicRows.SelectMany(
                        r => r.Cells));

            foreach (var item in items)
            {
                if (item == null || item.IsGeneralSheet)
                    continue;

                // Only the CeilingPlan and FloorPlan kinds set during key assignment are handled,
                // and other kinds are skipped.
                bool isCeiling =
                    string.Equals(
                        item.TemplateViewKind,
                        "CeilingPlan",
                        StringComparison.OrdinalIgnoreCase);

                bool isFloor =
                    string.Equals(
                        item.TemplateViewKind,
                        "FloorPlan",
                        StringComparison.OrdinalIgnoreCase);

                if (!isFloor && !isCeiling)
                    continue;

                var map =
                    isCeiling ? ceiling : floor;

                // A missing key, a miss in the map or a pick that is not positive all leave 0 and
                // fall through to the fallback.
                long selectedTemplateId = 0;

                if (!string.IsNullOrWhiteSpace(
                        item.FirstTemplateLogicKey))
                {
                    map.TryGetValue(
                        item.FirstTemplateLogicKey,
                        out selectedTemplateId);
                }

                if (selectedTemplateId <= 0)
                {
                    selectedTemplateId =
                        FindFirstTemplateFallback(
                            item,
                            isCeiling);
                }

                // With no pick and no fallback, the item is left unchanged.
                if (selectedTemplateId <= 0)
                    continue;

                var template =
                    AvailableViewTemplates.FirstOrDefault(
                        t => t.Id ==
                             selectedTemplateId);

                // A template found in AvailableViewTemplates is set as an object; otherwise only
                // its id is stored on the item.
                if (template != null)
                    item.FirstTemplate = template;
                else
                    item.FirstTemplateId =
                        selectedTemplateId;
            }
        }
    }
}
