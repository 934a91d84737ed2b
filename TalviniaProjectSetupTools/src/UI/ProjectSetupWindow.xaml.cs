/*
 * Holds the bindable state of the Revit project setup window: a document, helper services, many
 * option flags, preview filters and layout state, all exposed through properties that raise
 * PropertyChanged. Most setters compare against the stored value and notify only on real changes.
 * Many then trigger follow-up work: a preview rebuild from the tree, a create-button update, a
 * dependent-view table rebuild, a linked sheet reload or a preview filter refresh. The bottom
 * panel columns switch between a large-screen and a compact layout when the window loads and
 * whenever its width changes. The setup tree rules are loaded from and saved to a JSON file,
 * dropping blank rules both ways.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Window = System.Windows.Window;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : System.Windows.Window, INotifyPropertyChanged
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly ProjectDataService _dataService;
        private readonly NumberingRuleService _numberingService;
        private readonly DuplicateDetectionService _duplicateService;
        private readonly ProfileService _profileService;
        private bool _isUpdatingPreviewTreeChecks;
        private bool _isRefreshingPreviewAfterEdit;
        private bool _isPreviewEditRefreshScheduled;
        private bool _isApplyingGeneralSheetMultipliers;
        private bool _isApplyingProfile;
        private bool _suppressPreviewRefresh;
        private bool _isMultiplierApplyScheduled;
        private const int MaxGeneralSheetMultiplier = 100;
        private bool _isFirstTemplateLogicEnabled;
        private bool _isGlobalTitleBlockApplyEnabled;
        private long _globalTitleBlockId;
        private bool _isDependentViewEnabled;
        private bool _applyMatchlines;
        private long _selectedMatchlineTagId;
        private long _selectedMatchlineStyleId;
        private LinkedModelInfo _selectedLinkedModel;
        private NamingSettings _activeNamingSettings;
        private TokenNamingEditor _focusedNamingEditor;
        private List<TreeItemViewModel> _treeRoot;
        private ICollectionView _levelRulesView;
        private ICollectionView _projectRulesView;
        private ICollectionView _generalRulesView;
        private ICollectionView _previewItemsView;
        private DispatcherTimer _previewDebounceTimer;
        private DispatcherTimer _previewFilterDebounceTimer;
        private bool _isPreviewFullScreenMode;
        private GridLength? _savedProjectTreeColumnWidth;
        private GridLength? _savedProjectDataRowHeight;
        /// <summary>
        /// Null until a layout has been applied, so the first successful call to
        /// UpdateBottomPanelLayoutForScreen always applies one of the two layouts.
        /// </summary>
        private bool? _lastLargeScreenLayoutApplied;
        private bool _modifierSelectionInProgress;
        private List<object> _checkboxRangeOverride;
        private bool _isApplyingGridMultiEdit;
        private bool _suppressTreeCheckSideEffects;
        private bool _isApplyingPreviewMultiEdit;

        /// <summary>
        /// Passes null as the second argument of the two-argument constructor, so Document-only
        /// callers share its initialization path.
        /// </summary>
        public ProjectSetupWindow(Document doc) : this(doc, null)
        {
        }

        private void ProjectSetupWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs after load, when ActualWidth holds the laid-out width that
            // IsLargeScreenAbove16Inches prefers over Width.
            UpdateBottomPanelLayoutForScreen();
        }

        private void ProjectSetupWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Height-only resizes are ignored because the layout choice depends only on widths.
            if (e.WidthChanged)
            {
                UpdateBottomPanelLayoutForScreen();
            }
        }

        /// <summary>
        /// Counts as large when the primary screen is at least 1680 device-independent pixels wide
        /// or the window is at least 1600 wide. For example, a 1440 screen with a 1620-wide window
        /// gives true.
        /// </summary>
        private bool IsLargeScreenAbove16Inches()
        {
            try
            {
                var primaryW = SystemParameters.PrimaryScreenWidth;
                // ActualWidth is 0 before layout, so Width is used instead. If Width is unset it
                // is NaN, and NaN >= 1600 is false, leaving only the screen test.
                var loadedW = ActualWidth > 0 ? ActualWidth : Width;
                return primaryW >= 1680 || loadedW >= 1600;
            }
            catch
            {
                // Fallback decision that ignores the screen and uses only the window's current
                // rendered width.
                return ActualWidth >= 1600;
            }
        }

        private void UpdateBottomPanelLayoutForScreen()
        {
            // If any column is not yet available, nothing changes and
            // _lastLargeScreenLayoutApplied stays unset, so a later call still applies a layout.
            if (colNaming == null || colPhases == null || colLevels == null || colScopeBoxes == null)
            {
                return;
            }

            var largeScreen = IsLargeScreenAbove16Inches();
            // Resizes that stay within the same size category leave all widths untouched instead
            // of resetting them on every SizeChanged event.
            if (_lastLargeScreenLayoutApplied == largeScreen)
            {
                return;
            }

            _lastLargeScreenLayoutApplied = largeScreen;

            // Large layout: the naming column takes all leftover star space, the other three
            // columns size to content, and the scope box group is pinned at 620 wide around a
            // 600-wide grid.
            if (largeScreen)
            {
                colNaming.Width = new GridLength(1, GridUnitType.Star);
                colNaming.MinWidth = 280;

                colPhases.Width = GridLength.Auto;
                colLevels.Width = GridLength.Auto;
                colScopeBoxes.Width = GridLength.Auto;

                if (grpScopeBoxes != null)
                {
                    grpScopeBoxes.Width = 620;
                    grpScopeBoxes.MinWidth = 620;
                    grpScopeBoxes.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }

                if (dgScopeBoxes != null)
                {
                    dgScopeBoxes.Width = 600;
                    ScrollViewer.SetHorizontalScrollBarVisibility(dgScopeBoxes, ScrollBarVisibility.Visible);
                }
            }
            else
            {
                // Compact layout: naming is fixed at 300. Levels and scope boxes split the
                // remaining width 1.2 to 1.6; for example, 700 spare pixels gives 300 and 400,
                // subject to their 280 and 320 minimums.
                colNaming.Width = new GridLength(300d);
                colNaming.MinWidth = 240;

                colPhases.Width = GridLength.Auto;
                colLevels.Width = new GridLength(1.2, GridUnitType.Star);
                colLevels.MinWidth = 280;
                colScopeBoxes.Width = new GridLength(1.6, GridUnitType.Star);
                colScopeBoxes.MinWidth = 320;

                if (grpScopeBoxes != null)
                {
                    // NaN width means auto, undoing the fixed 620 set by the large layout so the
                    // group can stretch.
                    grpScopeBoxes.Width = double.NaN;
                    grpScopeBoxes.MinWidth = 320;
                    grpScopeBoxes.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                }

                if (dgScopeBoxes != null)
                {
                    dgScopeBoxes.Width = double.NaN;
                    dgScopeBoxes.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    ScrollViewer.SetHorizontalScrollBarVisibility(dgScopeBoxes, ScrollBarVisibility.Visible);
                }
            }
        }

        // Expose all levels and scope boxes
        public IEnumerable<LevelInfo> AllLevelInfos => LevelAvailableLevels.Select(l => l.Info);
        /// <summary>
        /// Both properties are deferred LINQ projections, so each enumeration reads the current
        /// contents of the source collections rather than a snapshot.
        /// </summary>
        public IEnumerable<ScopeBoxInfo> AllScopeBoxInfos => LevelAvailableScopeBoxes.Select(s => s.Info);

        public NumberingRule GlobalRules
        {
            get => _globalRules;
            // Raises PropertyChanged on every assignment, even when the same rule object is
            // assigned again.
            set { _globalRules = value; OnPropertyChanged(nameof(GlobalRules)); }
        }

        // Visibility properties for naming preview container and toolbox
        public bool IsNamingBoxEnabled => ActiveNamingSettings != null;
        public bool IsNamingToolBoxVisible => ActiveNamingSettings != null;
        /// <summary>
        /// Also false while the General tab is selected. When tabMain is null the comparison is
        /// null against tiGeneral, which is true whenever tiGeneral exists.
        /// </summary>
        public bool IsLevelScopeVisible => ActiveNamingSettings != null && tabMain?.SelectedItem != tiGeneral;
        public bool IsFirstTemplateLogicEnabled
        {
            get => _isFirstTemplateLogicEnabled;
            set
            {
                // The equality guard keeps repeated binding writes from triggering a preview
                // rebuild.
                if (_isFirstTemplateLogicEnabled != value)
                {
                    _isFirstTemplateLogicEnabled = value;
                    OnPropertyChanged(nameof(IsFirstTemplateLogicEnabled));
                    RefreshPreviewFromCurrentTreeState(false);
                }
            }
        }

        public bool CreateViewsEnabled
        {
            get => _createViewsEnabled;
            set
            {
                if (_createViewsEnabled != value)
                {
                    _createViewsEnabled = value;
                    OnPropertyChanged(nameof(CreateViewsEnabled));
                    // Only the create button state is recalculated here; the preview itself is not
                    // rebuilt.
                    UpdateCreateButtonStateFromPreview();
                }
            }
        }

        public bool CreateSheetsEnabled
        {
            get => _createSheetsEnabled;
            set
            {
                if (_createSheetsEnabled != value)
                {
                    _createSheetsEnabled = value;
                    OnPropertyChanged(nameof(CreateSheetsEnabled));
                    UpdateCreateButtonStateFromPreview();
                }
            }
        }

        public bool IsGlobalTitleBlockApplyEnabled
        {
            get => _isGlobalTitleBlockApplyEnabled;
            set
            {
                if (_isGlobalTitleBlockApplyEnabled != value)
                {
                    _isGlobalTitleBlockApplyEnabled = value;
                    OnPropertyChanged(nameof(IsGlobalTitleBlockApplyEnabled));
                    RefreshPreviewFromCurrentTreeState(false);
                }
            }
        }

        public long GlobalTitleBlockId
        {
            get => _globalTitleBlockId;
            set
            {
                if (_globalTitleBlockId != value)
                {
                    _globalTitleBlockId = value;
                    OnPropertyChanged(nameof(GlobalTitleBlockId));
                    // GlobalTitleBlock is computed from the id and has no backing field, so its
                    // notification must be raised here for bindings to re-read it.
                    OnPropertyChanged(nameof(GlobalTitleBlock));
                    RefreshPreviewFromCurrentTreeState(false);
                }
            }
        }

        public TitleBlockInfo GlobalTitleBlock
        {
            get
            {
                // Ids of zero or below mean no title block. An id with no match in
                // AvailableTitleBlocks also yields null.
                if (GlobalTitleBlockId <= 0) return null;
                return AvailableTitleBlocks.FirstOrDefault(tb => tb.Id == GlobalTitleBlockId);
            }
        }

        public bool IsDependentViewEnabled
        {
            get => _isDependentViewEnabled;
            set
            {
                if (_isDependentViewEnabled != value)
                {
                    _isDependentViewEnabled = value;
                    // Unlike the title block options, toggling this only notifies bindings and
                    // does not refresh the preview.
                    OnPropertyChanged(nameof(IsDependentViewEnabled));
                }
            }
        }

        public bool ApplyMatchlines
        {
            get => _applyMatchlines;
            set
            {
                if (_applyMatchlines != value)
                {
                    _applyMatchlines = value;
                    OnPropertyChanged(nameof(ApplyMatchlines));
                }
            }
        }

        public bool DrawMatchlineAsDetailLine
        {
            get => _drawMatchlineAsDetailLine;
            set
            {
                if (_drawMatchlineAsDetailLine != value)
                {
                    _drawMatchlineAsDetailLine = value;
                    OnPropertyChanged(nameof(DrawMatchlineAsDetailLine));
                }
            }
        }

        public long SelectedMatchlineTagId
        {
            get => _selectedMatchlineTagId;
            // Same guard pattern with no side effects beyond notification.
            set { if (_selectedMatchlineTagId != value) { _selectedMatchlineTagId = value; OnPropertyChanged(nameof(SelectedMatchlineTagId)); } }
        }

        public long SelectedMatchlineStyleId
        {
            get => _selectedMatchlineStyleId;
            set { if (_selectedMatchlineStyleId != value) { _selectedMatchlineStyleId = value; OnPropertyChanged(nameof(SelectedMatchlineStyleId)); } }
        }

        public int DependentViewColumnCount
        {
            get => _dependentViewColumnCount;
            set
            {
                // Values below 1 are clamped, so 0 or -3 become 1. If the count is already 1, no
                // notification or table rebuild happens.
                var normalized = Math.Max(1, value);
                if (_dependentViewColumnCount != normalized)
                {
                    _dependentViewColumnCount = normalized;
                    OnPropertyChanged(nameof(DependentViewColumnCount));
                    RebuildDependentViewTable();
                }
            }
        }

        public int DependentViewRowCount
        {
            get => _dependentViewRowCount;
            set
            {
                // Same clamping as the column count; the table is rebuilt only when the clamped
                // row count actually differs.
                var normalized = Math.Max(1, value);
                if (_dependentViewRowCount != normalized)
                {
                    _dependentViewRowCount = normalized;
                    OnPropertyChanged(nameof(DependentViewRowCount));
                    RebuildDependentViewTable();
                }
            }
        }

        public LinkedModelInfo SelectedLinkedModel
        {
            get => _selectedLinkedModel;
            set
            {
                // The static Equals handles null on either side. Reassigning the same model skips
                // the sheet reload, while switching to or from null triggers it.
                if (!Equals(_selectedLinkedModel, value))
                {
                    _selectedLinkedModel = value;
                    OnPropertyChanged(nameof(SelectedLinkedModel));
                    LoadLinkedFileSheets();
                }
            }
        }

        public string LinkedFileSheetStatus
        {
            get => _linkedFileSheetStatus;
            set { if (_linkedFileSheetStatus != value) { _linkedFileSheetStatus = value; OnPropertyChanged(nameof(LinkedFileSheetStatus)); } }
        }

        public NamingSettings ActiveNamingSettings
        {
            get => _activeNamingSettings;
            set
            {
                // Assigns and notifies unconditionally, then re-raises the three visibility
                // properties derived from it, since they have no setters of their own.
                _activeNamingSettings = value;
                OnPropertyChanged(nameof(ActiveNamingSettings));
                OnPropertyChanged(nameof(IsNamingBoxEnabled));
                OnPropertyChanged(nameof(IsNamingToolBoxVisible));
                OnPropertyChanged(nameof(IsLevelScopeVisible));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string NamingContextText
        {
            get => _namingContextText;
            set
            {
                _namingContextText = value;
                OnPropertyChanged(nameof(NamingContextText));
            }
        }

        public ICollectionView PreviewItemsView
        {
            get => _previewItemsView;
            // Only the window can replace the view; binding targets just receive the change
            // notification.
            private set
            {
                if (!Equals(_previewItemsView, value))
                {
                    _previewItemsView = value;
                    OnPropertyChanged(nameof(PreviewItemsView));
                }
            }
        }

        public string PreviewSheetNoFilter
        {
            get => _previewSheetNoFilter;
            set
            {
                if (_previewSheetNoFilter != value)
                {
                    _previewSheetNoFilter = value;
                    OnPropertyChanged(nameof(PreviewSheetNoFilter));
                    // Each per-column filter re-applies the preview filter immediately on change.
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewSheetNameFilter
        {
            get => _previewSheetNameFilter;
            set
            {
                if (_previewSheetNameFilter != value)
                {
                    _previewSheetNameFilter = value;
                    OnPropertyChanged(nameof(PreviewSheetNameFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewViewNameFilter
        {
            get => _previewViewNameFilter;
            set
            {
                if (_previewViewNameFilter != value)
                {
                    _previewViewNameFilter = value;
                    OnPropertyChanged(nameof(PreviewViewNameFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewLevelFilter
        {
            get => _previewLevelFilter;
            set
            {
                if (_previewLevelFilter != value)
                {
                    _previewLevelFilter = value;
                    OnPropertyChanged(nameof(PreviewLevelFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewStatusFilter
        {
            get => _previewStatusFilter;
            set
            {
                if (_previewStatusFilter != value)
                {
                    _previewStatusFilter = value;
                    OnPropertyChanged(nameof(PreviewStatusFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewTitleBlockFilter
        {
            get => _previewTitleBlockFilter;
            set
            {
                if (_previewTitleBlockFilter != value)
                {
                    _previewTitleBlockFilter = value;
                    OnPropertyChanged(nameof(PreviewTitleBlockFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewScopeBoxFilter
        {
            get => _previewScopeBoxFilter;
            set
            {
                if (_previewScopeBoxFilter != value)
                {
                    _previewScopeBoxFilter = value;
                    OnPropertyChanged(nameof(PreviewScopeBoxFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewTemplateFilter
        {
            get => _previewTemplateFilter;
            set
            {
                if (_previewTemplateFilter != value)
                {
                    _previewTemplateFilter = value;
                    OnPropertyChanged(nameof(PreviewTemplateFilter));
                    RefreshPreviewViewFilter();
                }
            }
        }

        public string PreviewGlobalSearchFilter
        {
            get => _previewGlobalSearchFilter;
            set
            {
                if (_previewGlobalSearchFilter != value)
                {
                    _previewGlobalSearchFilter = value;
                    OnPropertyChanged(nameof(PreviewGlobalSearchFilter));
                    // Global search goes through SchedulePreviewFilterRefresh instead of
                    // refreshing on every change like the column filters.
                    SchedulePreviewFilterRefresh();
                }
            }
        }

        public PreviewSortingSettings PreviewSortingSettings
        {
            get => _previewSortingSettings;
            set
            {
                if (!Equals(_previewSortingSettings, value))
                {
                    _previewSortingSettings = value;
                    // Changing sorting settings only notifies bindings; unlike the filtering
                    // settings below, no filter refresh runs.
                    OnPropertyChanged(nameof(PreviewSortingSettings));
                }
            }
        }

        public PreviewFilteringSettings PreviewFilteringSettings
        {
            get => _previewFilteringSettings;
            set
            {
                if (!Equals(_previewFilteringSettings, value))
                {
                    _previewFilteringSettings = value;
                    OnPropertyChanged(nameof(PreviewFilteringSettings));
                    RefreshPreviewViewFilter();
                }
            }
        }

        // ======================================================
        // Configurable Project Setup Tree
        // ======================================================

        private void LoadTreeConfig()
        {
            // Falls back to the default tree when the file is missing, cannot be read or parsed,
            // deserializes to null (for example the JSON text null), or has no rules.
            if (File.Exists(TreeConfigPath))
            {
                try
                {
                    var json = File.ReadAllText(TreeConfigPath);
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<ProjectSetupTreeConfig>(json);
                    if (loaded?.Rules != null && loaded.Rules.Count > 0)
                    {
                        var finalConfig = new ProjectSetupTreeConfig();
                        foreach (var r in loaded.Rules)
                        {
                            if (r == null) continue;
                            // A rule survives only if Discipline or Name has non-whitespace text.
                            // For example, rules [null, {Discipline: "", Name: " "}] are both
                            // dropped, and the default config is used.
                            if (!string.IsNullOrWhiteSpace(r.Discipline) || !string.IsNullOrWhiteSpace(r.Name))
                            {
                                // Each kept rule is cloned, so ActiveTreeConfig does not share
                                // rule instances with the deserialized object.
                                finalConfig.Rules.Add(r.CloneData());
                            }
                        }
                        ActiveTreeConfig = finalConfig.Rules.Count > 0 ? finalConfig : ProjectSetupTreeConfig.CreateDefault();
                        return;
                    }
                }
                catch { /* Fallback below */ }
            }
            ActiveTreeConfig = ProjectSetupTreeConfig.CreateDefault();
        }

        /// <summary>
        /// Applies the same null and blank-rule filter as LoadTreeConfig, so a saved file reloads
        /// to the same rule list.
        /// </summary>
        private void SaveTreeConfig()
        {
            try
            {
                // GetDirectoryName can return null or empty for a bare file name; directory
                // creation is then skipped and the write uses the path as given.
                var dir = Path.GetDirectoryName(TreeConfigPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var cleanedConfig = new ProjectSetupTreeConfig();
                foreach (var r in ActiveTreeConfig.Rules)
                {
                    if (r == null) continue;
                    if (!string.IsNullOrWhiteSpace(r.Discipline) || !string.IsNullOrWhiteSpace(r.Name))
                    {
                        cleanedConfig.Rules.Add(r.CloneData());
                    }
                }
                var json = System.Text.Json.JsonSerializer.Serialize(
                    cleanedConfig,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // Overwrites any existing file in full; there is no merge with previous contents.
                File.WriteAllText(TreeConfigPath, json);
            }
            catch (Exception ex)
            {
                // Inner guard so a failure while showing the warning does not propagate out of the
                // save.
                try
                {
                    MessageBox.Show("Failed to save Project Setup Tree configuration:\n" + ex.Message, "Talvinia Tools", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
        }
    }
}
