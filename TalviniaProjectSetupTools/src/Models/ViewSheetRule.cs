/*
 * Bindable row describing one view-and-sheet rule. It holds the chosen view type, level, phase,
 * scope box and templates, the naming patterns, the title block and flags for creating a view,
 * creating a sheet and placing the view. A Status text defaults to "Ready". Each instance gets its
 * own GUID id. Multiplier is clamped to 1–100, and rows flagged IsMultiplierChild point at a
 * parent by MultiplierParentId and MultiplierIndex, with their multiplier not editable. Drafting
 * views, schedules and legends are multi-select lists, each shown as a read-only comma-joined
 * text. DuplicateResolutionMode lists four ways to handle an item that already exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models;

public enum DuplicateResolutionMode
{
    Skip,
    UseExisting,
    CreateWithSuffix,
    GetNextAvailableNumber
}
public class ViewSheetRule : INotifyPropertyChanged
{
    /// <summary>
    /// Each instance gets a fresh GUID string, so two rules with equal content still differ; the
    /// public setter lets an existing id replace it.
    /// </summary>
    public string RuleInstanceId { get; set; } = Guid.NewGuid().ToString();
    private bool _use;
    private string _discipline = string.Empty;
    private string _subDiscipline = string.Empty;
    private string _viewGroup = string.Empty;
    private string _ruleNumber = "1";
    private string _scopeBoxMode = "Independent View";
    /// <summary>
    /// Reference-typed selections (view type, phase, scope box, templates, title block, target
    /// level, placed views) start null until assigned.
    /// </summary>
    private ViewFamilyTypeInfo _revitViewType;
    private string _levelRule = "Selected Levels";
    private PhaseInfo _phase;
    private ScopeBoxInfo _scopeBox;
    private ViewTemplateInfo _template2;
    private ViewTemplateInfo _template3;
    private ViewTemplateInfo _viewTemplate;
    private IEnumerable<ViewTemplateInfo> _filteredTemplates = new List<ViewTemplateInfo>();
    private string _viewNameRule = string.Empty;
    /// <summary>
    /// Defaults are "{D}-{#}" for sheet numbers and "{NAME}" for sheet names; this class keeps the
    /// braces as plain text and substitutes nothing.
    /// </summary>
    private string _sheetNumberRule = "{D}-{#}";
    private string _sheetNameRule = "{NAME}";
    private string _titleOnSheetRule = string.Empty;
    private TitleBlockInfo _titleBlock;
    private PlanViewType _planViewType;
    private LevelInfo _targetLevel;
    private PlacedElementInfo _placeView1;
    private PlacedElementInfo _placeView2;
    /// <summary>
    /// All three steps start switched on.
    /// </summary>
    private bool _createView = true;
    private bool _createSheet = true;
    private bool _placeViewOnSheet = true;
    private string _status = "Ready";
    /// <summary>
    /// Unlike TreeConfigRule, these lists have no string-backed setter; their text forms are the
    /// read-only *Display properties below.
    /// </summary>
    public ObservableCollection<MultiSelectViewInfo> DraftingViews { get; } = new ObservableCollection<MultiSelectViewInfo>();
    public ObservableCollection<MultiSelectViewInfo> Schedules { get; } = new ObservableCollection<MultiSelectViewInfo>();
    public ObservableCollection<MultiSelectViewInfo> Legends { get; } = new ObservableCollection<MultiSelectViewInfo>();

    /// <summary>
    /// 1 is also the lower bound the Multiplier setter enforces.
    /// </summary>
    private int _multiplier = 1;
    private bool _isMultiplierChild;
    private string _multiplierParentId = "";
    private int _multiplierIndex = 0;
    private bool _isGeneralSheet;
    /// <summary>
    /// Skips null items and items without Info. Selected names X and Y give "X, Y", and nothing
    /// selected gives "NA". Flipping IsSelected raises nothing for this property;
    /// NotifyPlaceableDisplayChanged is how to raise it by name.
    /// </summary>
    public string DraftingViewsDisplay
    {
        get
        {
            var selectedNames = DraftingViews
                .Where(x => x != null && x.IsSelected && x.Info != null)
                .Select(x => x.Info.Name)
                .ToList();
    
            if (selectedNames.Count == 0)
                return "NA";
    
            return string.Join(", ", selectedNames);
        }
    }
    
    public string SchedulesDisplay
    {
        get
        {
            var selectedNames = Schedules
                .Where(x => x != null && x.IsSelected && x.Info != null)
                .Select(x => x.Info.Name)
                .ToList();
    
            if (selectedNames.Count == 0)
                return "NA";
    
            return string.Join(", ", selectedNames);
        }
    }
    
    public string LegendsDisplay
    {
        get
        {
            var selectedNames = Legends
                .Where(x => x != null && x.IsSelected && x.Info != null)
                .Select(x => x.Info.Name)
                .ToList();
    
            if (selectedNames.Count == 0)
                return "NA";
    
            return string.Join(", ", selectedNames);
        }
    }

    
    
    /// <summary>
    /// Raises PropertyChanged only when the value really changes.
    /// </summary>
    public int MultiplierIndex
    {
        get => _multiplierIndex;
        set { if (_multiplierIndex != value) { _multiplierIndex = value; OnPropertyChanged(); } }
    }
    public bool Use
    {
        get => _use;
        set
        {
            if (_use == value) return;
            _use = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Plain setters like this one notify on every assignment, even of an equal value. Only Use,
    /// MultiplierIndex, Multiplier, IsMultiplierChild, MultiplierParentId and IsGeneralSheet
    /// compare first.
    /// </summary>
    public string Discipline
    {
        get => _discipline;
        set { _discipline = value; OnPropertyChanged(); }
    }

    public string SubDiscipline
    {
        get => _subDiscipline;
        set { _subDiscipline = value; OnPropertyChanged(); }
    }

    public string ViewGroup
    {
        get => _viewGroup;
        set { _viewGroup = value; OnPropertyChanged(); }
    }

    public string RuleNumber
    {
        get => _ruleNumber;
        set { _ruleNumber = value; OnPropertyChanged(); }
    }

    public string ScopeBoxMode
    {
        get => _scopeBoxMode;
        set { _scopeBoxMode = value; OnPropertyChanged(); }
    }

    public ViewFamilyTypeInfo RevitViewType
    {
        get => _revitViewType;
        set { _revitViewType = value; OnPropertyChanged(); }
    }

    public string LevelRule
    {
        get => _levelRule;
        set { _levelRule = value; OnPropertyChanged(); }
    }

    public PhaseInfo Phase
    {
        get => _phase;
        set { _phase = value; OnPropertyChanged(); }
    }

    public ScopeBoxInfo ScopeBox
    {
        get => _scopeBox;
        set { _scopeBox = value; OnPropertyChanged(); }
    }
    public LevelInfo TargetLevel
    {
        get => _targetLevel;
        set { _targetLevel = value; OnPropertyChanged(); }
    }
    public PlacedElementInfo PlaceView1
    {
        get => _placeView1;
        set { _placeView1 = value; OnPropertyChanged(); }
    }

    public PlacedElementInfo PlaceView2
    {
        get => _placeView2;
        set { _placeView2 = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// With no initializer this starts as FloorPlan, the first enum value.
    /// </summary>
    public PlanViewType PlanViewType
    {
        get => _planViewType;
        set { _planViewType = value; OnPropertyChanged(); }
    }

    public ViewTemplateInfo Template2
    {
        get => _template2;
        set { _template2 = value; OnPropertyChanged(); }
    }

    public ViewTemplateInfo Template3
    {
        get => _template3;
        set { _template3 = value; OnPropertyChanged(); }
    }

    public ViewTemplateInfo ViewTemplate
    {
        get => _viewTemplate;
        set { _viewTemplate = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// The whole sequence is replaced and announced; changes inside an existing sequence raise
    /// nothing here.
    /// </summary>
    public IEnumerable<ViewTemplateInfo> FilteredTemplates
    {
        get => _filteredTemplates;
        set { _filteredTemplates = value; OnPropertyChanged(); }
    }
    public string ViewNameRule
    {
        get => _viewNameRule;
        set { _viewNameRule = value; OnPropertyChanged(); }
    }

    public string SheetNumberRule
    {
        get => _sheetNumberRule;
        set { _sheetNumberRule = value; OnPropertyChanged(); }
    }

    public string SheetNameRule
    {
        get => _sheetNameRule;
        set { _sheetNameRule = value; OnPropertyChanged(); }
    }

    public string TitleOnSheetRule
    {
        get => _titleOnSheetRule;
        set { _titleOnSheetRule = value; OnPropertyChanged(); }
    }

    public TitleBlockInfo TitleBlock
    {
        get => _titleBlock;
        set { _titleBlock = value; OnPropertyChanged(); }
    }

    public bool CreateView
    {
        get => _createView;
        set { _createView = value; OnPropertyChanged(); }
    }

    public bool CreateSheet
    {
        get => _createSheet;
        set { _createSheet = value; OnPropertyChanged(); }
    }

    public bool PlaceViewOnSheet
    {
        get => _placeViewOnSheet;
        set { _placeViewOnSheet = value; OnPropertyChanged(); }
    }

    public string Status
    {
        get => _status;
        set { _status = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Example: 0 becomes 1, 250 becomes 100 and 5 stays 5. No notification is raised when the
    /// clamped value equals the current one, such as setting 150 while it is already 100.
    /// </summary>
    public int Multiplier
    {
        get => _multiplier;
        set
        {
            int v = value < 1 ? 1 : value;
            if (v > 100) v = 100;

            if (_multiplier != v)
            {
                _multiplier = v;
                OnPropertyChanged();
            }
        }
    }
    
    public bool IsMultiplierChild
    {
        get => _isMultiplierChild;
        // IsMultiplierEditable is computed from this flag, so it is announced too; otherwise bound
        // editors would not refresh.
        set { if (_isMultiplierChild != value) { _isMultiplierChild = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsMultiplierEditable)); } }
    }
    
    public bool IsMultiplierEditable => !IsMultiplierChild;
    
    
    public string MultiplierParentId
    {
        get => _multiplierParentId;
        set { if (_multiplierParentId != value) { _multiplierParentId = value; OnPropertyChanged(); } }
    }

    public bool IsGeneralSheet
    {
        get => _isGeneralSheet;
        set { if (_isGeneralSheet != value) { _isGeneralSheet = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// OnPropertyChanged is protected, so outside code calls this with a name such as
    /// "DraftingViewsDisplay" after changing selections.
    /// </summary>
    public void NotifyPlaceableDisplayChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }

}
