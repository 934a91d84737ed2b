/*
 * Sets up the project setup window's state and wiring. Three rule lists (level, project and
 * general) feed their grids through default views that share one filter. Every rule and
 * naming-settings edit goes through SchedulePreviewRefresh, which restarts a 300 ms timer so that
 * a burst of edits ends in a single AutoRefreshPreview call. Rule_PropertyChanged refreshes a
 * rule's filtered templates when its view type or group changes. It calls EnsurePlaceholderRow
 * when a rule is checked, and when a rule is unchecked it removes the row later on the dispatcher.
 * Helpers add pseudo scope boxes, choose the selected scope boxes with a fallback entry, and
 * rewrite legacy view-group names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using System.Collections.ObjectModel;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools.UI;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.UI
{
    /// <summary>
    /// Interaction logic for ProjectSetupWindow.xaml
    /// </summary>
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        #region Fields & Properties

        /// <summary>
        /// Three rule lists, one per tab. The constructor makes them the ItemsSource of
        /// dgRulesPerLevel, dgRulesPerProject and dgGeneralRules and hooks each rule's
        /// PropertyChanged.
        /// </summary>
        public ObservableCollection<ViewSheetRule> LevelRules { get; set; } = new ObservableCollection<ViewSheetRule>();
        public ObservableCollection<ViewSheetRule> ProjectRules { get; set; } = new ObservableCollection<ViewSheetRule>();
        public ObservableCollection<ViewSheetRule> GeneralRules { get; set; } = new ObservableCollection<ViewSheetRule>();
        public RangeObservableCollection<PreviewItem> PreviewItems { get; set; } = new RangeObservableCollection<PreviewItem>();
        public ObservableCollection<PreviewTreeNode> PreviewTreeRoot { get; set; } = new ObservableCollection<PreviewTreeNode>();
        public ObservableCollection<DependentPreviewTreeNode> DependentPreviewTreeRoot { get; set; } = new ObservableCollection<DependentPreviewTreeNode>();
        public ObservableCollection<SelectableLevel> LevelAvailableLevels { get; set; } = new ObservableCollection<SelectableLevel>();
        public ObservableCollection<SelectablePhase> LevelAvailablePhases { get; set; } = new ObservableCollection<SelectablePhase>();
        /// <summary>
        /// The level and project lists are kept apart. AddPseudoScopeBox wraps one ScopeBoxInfo in
        /// a separate SelectableScopeBox for each list, so IsSelected is tracked per tab while the
        /// underlying info is shared.
        /// </summary>
        public ObservableCollection<SelectableScopeBox> LevelAvailableScopeBoxes { get; set; } = new ObservableCollection<SelectableScopeBox>();
        public ObservableCollection<SelectableLevel> ProjectAvailableLevels { get; set; } = new ObservableCollection<SelectableLevel>();
        public ObservableCollection<SelectablePhase> ProjectAvailablePhases { get; set; } = new ObservableCollection<SelectablePhase>();
        public ObservableCollection<SelectablePhase> GeneralAvailablePhases { get; set; } = new ObservableCollection<SelectablePhase>();
        public ObservableCollection<SelectableScopeBox> ProjectAvailableScopeBoxes { get; set; } = new ObservableCollection<SelectableScopeBox>();
        public ObservableCollection<SelectableLevel> AvailableLevels { get; set; } = new ObservableCollection<SelectableLevel>();
        public ObservableCollection<SelectablePhase> AvailablePhases { get; set; } = new ObservableCollection<SelectablePhase>();
        public ObservableCollection<SelectableScopeBox> AvailableScopeBoxes { get; set; } = new ObservableCollection<SelectableScopeBox>();
        public ObservableCollection<ViewTemplateInfo> AvailableViewTemplates { get; set; } = new ObservableCollection<ViewTemplateInfo>();
        public ObservableCollection<TitleBlockInfo> AvailableTitleBlocks { get; set; } = new ObservableCollection<TitleBlockInfo>();
        public ObservableCollection<TextNoteTypeInfo> AvailableTextNoteTypes { get; set; } = new ObservableCollection<TextNoteTypeInfo>();
        public ObservableCollection<ViewReferenceTypeInfo> AvailableViewReferenceTypes { get; set; } = new ObservableCollection<ViewReferenceTypeInfo>();
        public ObservableCollection<LineStyleInfo> AvailableLineStyles { get; set; } = new ObservableCollection<LineStyleInfo>();
        public ObservableCollection<RevitViewInfo> AvailableDraftingViews { get; set; } = new ObservableCollection<RevitViewInfo>();
        public ObservableCollection<RevitViewInfo> AvailableSchedules { get; set; } = new ObservableCollection<RevitViewInfo>();
        public ObservableCollection<RevitViewInfo> AvailableLegends { get; set; } = new ObservableCollection<RevitViewInfo>();
        public ObservableCollection<PlacedElementInfo> AvailablePlaceableElements { get; set; } = new ObservableCollection<PlacedElementInfo>();
        public ObservableCollection<ViewFamilyTypeInfo> AvailableViewTypes { get; set; } = new ObservableCollection<ViewFamilyTypeInfo>();
        public ObservableCollection<string> ScopeBoxOptions { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<ScaleItem> CommonScales { get; set; } = new ObservableCollection<ScaleItem>();
        public ObservableCollection<string> AvailablePhaseFilters { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableViewTitles { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<ViewTemplateInfo> FloorPlanTemplates { get; set; } = new ObservableCollection<ViewTemplateInfo>();
        public ObservableCollection<ViewTemplateInfo> CeilingPlanTemplates { get; set; } = new ObservableCollection<ViewTemplateInfo>();
        public ObservableCollection<ViewTemplateInfo> ThreeDTemplates { get; set; } = new ObservableCollection<ViewTemplateInfo>();
        /// <summary>
        /// A fixed two-entry list. Unlike the collections above it is a get-only plain List, so it
        /// raises no change notifications.
        /// </summary>
        public List<PlanViewType> PlanViewTypes { get; } = new List<PlanViewType> { PlanViewType.FloorPlan, PlanViewType.CeilingPlan };

        public ObservableCollection<DependentViewGroupRow> DependentViewGroups { get; set; } = new ObservableCollection<DependentViewGroupRow>();
        public ObservableCollection<ScopeBoxInfo> DependentViewScopeBoxOptions { get; set; } = new ObservableCollection<ScopeBoxInfo>();

        public ObservableCollection<FirstViewTemplateLogicRow> FloorPlanTemplateLogicRows { get; } = new ObservableCollection<FirstViewTemplateLogicRow>();
        public ObservableCollection<FirstViewTemplateLogicRow> CeilingPlanTemplateLogicRows { get; } = new ObservableCollection<FirstViewTemplateLogicRow>();
        public ObservableCollection<FirstViewTemplateColumnInfo> FloorPlanTemplateLogicColumns { get; } = new ObservableCollection<FirstViewTemplateColumnInfo>();
        public ObservableCollection<FirstViewTemplateColumnInfo> CeilingPlanTemplateLogicColumns { get; } = new ObservableCollection<FirstViewTemplateColumnInfo>();

        public ObservableCollection<LinkedModelInfo> AvailableLinkedModels { get; } = new ObservableCollection<LinkedModelInfo>();
        public ObservableCollection<LinkedSheetTreeNode> LinkedFileSheetTree { get; } = new ObservableCollection<LinkedSheetTreeNode>();
        public ObservableCollection<PreviewSortFieldOption> PreviewSortFields { get; } = new ObservableCollection<PreviewSortFieldOption>();
        public ObservableCollection<PreviewFilterFieldOption> PreviewFilterFields { get; } = new ObservableCollection<PreviewFilterFieldOption>();
        public ObservableCollection<PreviewFilterOperatorOption> PreviewFilterOperators { get; } = new ObservableCollection<PreviewFilterOperatorOption>();

        /// <summary>
        /// Starts from CreateDefault. NormalizeLegacyViewGroups does nothing while its Rules is
        /// null.
        /// </summary>
        public ProjectSetupTreeConfig ActiveTreeConfig { get; set; } = ProjectSetupTreeConfig.CreateDefault();
        /// <summary>
        /// A per-user path under the roaming application data folder, ending in
        /// TalviniaTools\ProjectSetupTreeConfig.json.
        /// </summary>
        private readonly string TreeConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TalviniaTools", "ProjectSetupTreeConfig.json");


        /// <summary>
        /// Keyed by DataGrid instance, so each grid keeps its own list of items.
        /// </summary>
        private readonly Dictionary<DataGrid, List<object>> _checkboxApplySnapshot = new Dictionary<DataGrid, List<object>>();
        private readonly Dictionary<DataGrid, List<object>> _gridMultiSelectCache = new Dictionary<DataGrid, List<object>>();
        private List<PreviewItem> _previewMultiSelectCache = new List<PreviewItem>();

        private NumberingRule _globalRules = new NumberingRule();
        private bool _createViewsEnabled = true;
        private bool _createSheetsEnabled = true;
        private int _dependentViewColumnCount = 2;
        private bool _drawMatchlineAsDetailLine = true;
        private int _dependentViewRowCount = 1;
        private string _linkedFileSheetStatus = "Select a linked file.";
        private string _namingContextText = "";
        private string _namingUndoValue = "";
        private string _previewSheetNoFilter = "";
        private string _previewSheetNameFilter = "";
        private string _previewViewNameFilter = "";
        private string _previewLevelFilter = "";
        private string _previewStatusFilter = "";
        private string _previewTitleBlockFilter = "";
        private string _previewScopeBoxFilter = "";
        private string _previewTemplateFilter = "";
        private string _previewGlobalSearchFilter = "";
        private PreviewSortingSettings _previewSortingSettings = new PreviewSortingSettings();
        private PreviewFilteringSettings _previewFilteringSettings = new PreviewFilteringSettings();


        #endregion

        public ProjectSetupWindow(Document doc, UIDocument uidoc)
        {

            // Must run first, because the named grids used below are created by it.
            InitializeComponent();
            Loaded += ProjectSetupWindow_Loaded;
            SizeChanged += ProjectSetupWindow_SizeChanged;
            // Runs before _doc and the services are assigned, so it cannot depend on them.
            LoadTreeConfig();

            _doc = doc;
            _uidoc = uidoc;

            _dataService = new ProjectDataService();
            _numberingService = new NumberingRuleService();
            _duplicateService = new DuplicateDetectionService();
            _profileService = new ProfileService();
            // XAML bindings resolve against this window's public collections and properties.
            DataContext = this;


            // --- Initialize Data Bindings ---
            dgRulesPerLevel.ItemsSource = LevelRules;
            dgRulesPerProject.ItemsSource = ProjectRules;
            dgGeneralRules.ItemsSource = GeneralRules;
            InitializePreviewItemsView();

            // --- Initialize Rule Filtering ---
            _levelRulesView = CollectionViewSource.GetDefaultView(LevelRules);
            // WPF grids bound directly to a collection display its default view, so this one
            // RuleFilter predicate filters all three rule grids.
            _levelRulesView.Filter = RuleFilter;

            _projectRulesView = CollectionViewSource.GetDefaultView(ProjectRules);
            _projectRulesView.Filter = RuleFilter;

            _generalRulesView = CollectionViewSource.GetDefaultView(GeneralRules);
            _generalRulesView.Filter = RuleFilter;

            // A debounce interval: each SchedulePreviewRefresh restarts it. For example, edits at
            // 0, 100 and 250 ms produce one AutoRefreshPreview at about 550 ms.
            _previewDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _previewDebounceTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer one-shot. Without this, AutoRefreshPreview
                // would repeat every 300 ms.
                _previewDebounceTimer.Stop();
                AutoRefreshPreview();
            };

            // A separate, shorter timer that ends in RefreshPreviewViewFilter rather than a full
            // AutoRefreshPreview.
            _previewFilterDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _previewFilterDebounceTimer.Tick += (s, e) =>
            {
                _previewFilterDebounceTimer.Stop();
                RefreshPreviewViewFilter();
            };

            // --- Load Data from Revit ---
            LoadProjectData();

            // --- Initialize Default Rows ---
            EnsurePlaceholderRow(LevelRules);
            // Each list gets a placeholder row before change tracking is attached, so adding these
            // rows does not schedule a refresh through the handlers below.
            EnsurePlaceholderRow(ProjectRules);
            EnsurePlaceholderRow(GeneralRules);

            // Track rule changes
            LevelRules.CollectionChanged += (s, e) => {
                // For Add, Remove and Replace, OldItems and NewItems carry the affected rules. For
                // other actions either may be null, which both helpers accept.
                UnhookRules(e.OldItems); HookRules(e.NewItems);
                SchedulePreviewRefresh();
            };
            ProjectRules.CollectionChanged += (s, e) => {
                UnhookRules(e.OldItems); HookRules(e.NewItems);
                SchedulePreviewRefresh();
            };
            GeneralRules.CollectionChanged += (s, e) => {
                UnhookRules(e.OldItems); HookRules(e.NewItems);
                SchedulePreviewRefresh();
            };
            // CollectionChanged does not replay earlier additions, so rows already present,
            // including placeholders, are hooked here explicitly.
            HookRules(LevelRules);
            HookRules(ProjectRules);
            HookRules(GeneralRules);

            // Update initial templates
            foreach (var r in LevelRules) UpdateRuleFilteredTemplates(r);
            // Initial pass over existing rows. Afterwards Rule_PropertyChanged repeats this
            // whenever a rule's view type, plan view type or view group changes.
            foreach (var r in ProjectRules) UpdateRuleFilteredTemplates(r);
            foreach (var r in GeneralRules) UpdateRuleFilteredTemplates(r);

            // --- Bind Global Settings Change Events ---
            GlobalRules.PropertyChanged += (s, e) => SchedulePreviewRefresh();

            // Each nested naming object is subscribed on its own, so edits to any naming context
            // also schedule a refresh.
            GlobalRules.LevelNaming.PropertyChanged += (s, e) => SchedulePreviewRefresh();
            GlobalRules.ProjectNaming.PropertyChanged += (s, e) => SchedulePreviewRefresh();
            GlobalRules.GeneralNaming.PropertyChanged += (s, e) => SchedulePreviewRefresh();

            // --- Initialize Tree ---
            LoadTree();

            // --- Initialize Naming Context ---
            ActiveNamingSettings = GlobalRules.LevelNaming;
            // The window opens in the per-level naming context, and the label is set to match
            // ActiveNamingSettings.
            NamingContextText = "FOR VIEW/SHEET PER LEVEL";
            InitializePreviewSorting();
            InitializePreviewFiltering();

            // --- Initialize linked model support for dependent view workflow ---
            LoadLinkedModels();
            InitializeDependentViewTable();

        }

        /// <summary>
        /// Removing before adding keeps hooking idempotent. A rule hooked both by the constructor
        /// and by CollectionChanged still has one handler, so one edit schedules one refresh. Items
        /// that are not ViewSheetRule are skipped.
        /// </summary>
        private void HookRules(System.Collections.IEnumerable items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item is ViewSheetRule r)
                {
                    r.PropertyChanged -= Rule_PropertyChanged;
                    r.PropertyChanged += Rule_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Removing a handler that was never added does nothing in .NET, so this can be called on
        /// any rule.
        /// </summary>
        private void UnhookRules(System.Collections.IEnumerable items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                if (item is ViewSheetRule r)
                {
                    r.PropertyChanged -= Rule_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Dispatches on the changed property name. Every path except Multiplier ends by scheduling
        /// a preview refresh.
        /// </summary>
        private void Rule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is ViewSheetRule rule)) return;

            // This check is not part of the else-if chain below, so a view type or group change
            // also falls through to the shared refresh at the end.
            if (e.PropertyName == nameof(ViewSheetRule.RevitViewType) || e.PropertyName == nameof(ViewSheetRule.PlanViewType) || e.PropertyName == nameof(ViewSheetRule.ViewGroup))
            {
                UpdateRuleFilteredTemplates(rule);
            }

            if (e.PropertyName == nameof(ViewSheetRule.Use))
            {
                // A checked rule may be in any of the three lists, so the owning list is found and
                // passed to EnsurePlaceholderRow.
                if (rule.Use)
                {
                    // Checked any check box
                    if (LevelRules.Contains(rule)) EnsurePlaceholderRow(LevelRules);
                    else if (ProjectRules.Contains(rule)) EnsurePlaceholderRow(ProjectRules);
                    else if (GeneralRules.Contains(rule)) EnsurePlaceholderRow(GeneralRules);
                }
                else
                {
                    // Unchecked any check box
                    UncheckProjectSetupTreeForRule(rule);
                    // Unchecking clears the rule from the setup tree first and then rebuilds the
                    // first-template logic tables, so both stop reflecting the rule.
                    RebuildFirstTemplateLogicTables();

                    // Removal is queued on the dispatcher rather than done inside this handler, so
                    // the collection is not changed while its item's property change is still
                    // being handled. The last row is never removed: with [A, B, C], unchecking A
                    // removes A, but unchecking C keeps C.
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // Re-checked when the queued work runs, because the rule may have been
                        // checked again or become the placeholder by then.
                        if (rule.Use || IsPlaceholderRow(rule)) return;
                        // Remove the row only if it isn't the last row
                        if (LevelRules.Contains(rule) && LevelRules.Last() != rule) LevelRules.Remove(rule);
                        else if (ProjectRules.Contains(rule) && ProjectRules.Last() != rule) ProjectRules.Remove(rule);
                        else if (GeneralRules.Contains(rule) && GeneralRules.Last() != rule) GeneralRules.Remove(rule);
                    });
                }
            }
            else if (e.PropertyName == nameof(ViewSheetRule.ScopeBoxMode))
            {
                // The mode is matched by name against the level scope box list for rules in any
                // tab, and the first match wins. No match sets ScopeBox to null.
                rule.ScopeBox = LevelAvailableScopeBoxes.FirstOrDefault(s => s.Info.Name == rule.ScopeBoxMode)?.Info;
            }
            else if (e.PropertyName == nameof(ViewSheetRule.Multiplier))
            {
                // Multiplier changes return without scheduling a preview refresh.
                return;
            }

            SchedulePreviewRefresh();
        }

        /// <summary>
        /// Adds an entry that is not backed by a scope box element to both the level and project
        /// lists, unselected. CustomName is the upper-cased name. ViewTitle takes the first loaded
        /// view title, or an empty string when none are loaded, so this call needs
        /// AvailableViewTitles filled beforehand.
        /// </summary>
        private void AddPseudoScopeBox(string name, long id, string code)
        {
            var info = new ScopeBoxInfo
            {
                Id = id,
                Name = name,
                CustomName = name.ToUpper(),
                ScopeBoxCode = code,
                ViewTitle = AvailableViewTitles.FirstOrDefault() ?? ""
            };
            LevelAvailableScopeBoxes.Add(new SelectableScopeBox(info) { IsSelected = false });
            ProjectAvailableScopeBoxes.Add(new SelectableScopeBox(info) { IsSelected = false });
        }

        /// <summary>
        /// Returns the Info of selected entries, excluding Id -101 and any entry named "Dependent
        /// View" (case-insensitive). If nothing remains, it returns the first entry with Id -100 or
        /// named "Independent View", whether selected or not. If no such entry exists, it returns
        /// an empty list. For example, with only "Dependent View" selected, the result is the
        /// single independent entry.
        /// </summary>
        private List<ScopeBoxInfo> GetSelectedScopeBoxes(IEnumerable<SelectableScopeBox> collection)
        {
            var result = collection.Where(sb => sb.IsSelected && sb.Info != null && sb.Info.Id != -101 && !string.Equals(sb.Info.Name, "Dependent View", StringComparison.OrdinalIgnoreCase)).Select(sb => sb.Info).ToList();
            if (!result.Any())
            {
                var fallback = collection.FirstOrDefault(sb => sb.Info != null && (sb.Info.Id == -100 || string.Equals(sb.Info.Name, "Independent View", StringComparison.OrdinalIgnoreCase)))?.Info;
                if (fallback != null) result.Add(fallback);
            }
            return result;
        }


        /// <summary>
        /// Both the suppress flag and the profile-applying flag block scheduling, so bulk changes
        /// do not queue refreshes. Stop followed by Start resets the elapsed interval. The null
        /// check covers calls made before the timer exists.
        /// </summary>
        private void SchedulePreviewRefresh()
        {
            if (_suppressPreviewRefresh || _isApplyingProfile) return;
            if (_previewDebounceTimer != null)
            {
                _previewDebounceTimer.Stop();
                _previewDebounceTimer.Start();
            }
        }

        private void ResolveRuleScopeBoxes()
        {
        }

        /// <summary>
        /// Walks all three rule lists, skipping null rules and empty view groups. The matching
        /// config is looked up by group and discipline. When the stored group carries the legacy
        /// prefix for that config's discipline and name, it is replaced by CategoryName of the
        /// config name.
        /// </summary>
        private void NormalizeLegacyViewGroups()
        {
            if (ActiveTreeConfig?.Rules == null) return;
            foreach (var rule in LevelRules.Concat(ProjectRules).Concat(GeneralRules))
            {
                if (rule == null || string.IsNullOrEmpty(rule.ViewGroup)) continue;
                var cfg = ViewGroupNaming.FindRuleConfig(ActiveTreeConfig.Rules, rule.ViewGroup, rule.Discipline);
                if (cfg != null && ViewGroupNaming.IsLegacyPrefixed(rule.ViewGroup, cfg.Discipline, cfg.Name))
                    rule.ViewGroup = ViewGroupNaming.CategoryName(cfg.Name);
            }
        }
    }
}
