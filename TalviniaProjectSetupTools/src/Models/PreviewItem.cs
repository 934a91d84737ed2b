/*
 * Holds one planned row of a view-and-sheet setup preview as a bindable object. Each row carries
 * names, ids and info objects for the view, sheet, level, phase, scope box, title block and up to
 * five templates, plus create/place switches and duplicate flags. Every setter raises
 * PropertyChanged, and setters that feed a derived display name raise that name too, so a bound UI
 * refreshes both. The TitleBlock and ScopeBox object setters keep their id and name in step, and
 * the template, title-block and scope-box id setters refuse to replace a set id with zero.
 * FirstTemplateId alone resolves its object by searching FilteredTemplates, so that list must be
 * assigned before the id for the lookup to succeed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models
{
    /// <summary>
    /// Fields change only through the setters below, except that the TitleBlock and ScopeBox
    /// setters write their id fields directly.
    /// </summary>
    public class PreviewItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved template and title-block objects; each pairs with an id field below, and the
        /// two can be set separately, so one may be present without the other.
        /// </summary>
        private ViewTemplateInfo _firstTemplate;
        private ViewTemplateInfo _template2;
        private ViewTemplateInfo _template3;
        private ViewTemplateInfo _secondTemplate;
        private ViewTemplateInfo _finalTemplate;
        private TitleBlockInfo _titleBlock;

        /// <summary>
        /// Raw element ids, zero meaning none; only _firstTemplateId is ever used to look up its
        /// object, through FindTemplateInFilter.
        /// </summary>
        private long _firstTemplateId;
        private long _template2Id;
        private long _template3Id;
        private long _secondTemplateId;
        private long _finalTemplateId;
        private long _titleBlockId;
        private long _scopeBoxId;

        private ScopeBoxInfo _scopeBox;
        private PhaseInfo _phase;

        private RevitViewInfo _draftingView;
        private RevitViewInfo _schedule;
        private RevitViewInfo _legend;

        private PlacedElementInfo _placeView1;
        private PlacedElementInfo _placeView2;

        private ViewSheetRule _rule;

        private LevelInfo _level;
        private long _levelId;
        private long _phaseId;

        /// <summary>
        /// Duplicate and general-sheet flags are stored values only; nothing in this class computes
        /// them.
        /// </summary>
        private bool _isDuplicateSheetNumber;
        private bool _isDuplicateViewName;
        private bool _isGeneralSheet;

        /// <summary>
        /// Auto-property, so changing it raises no PropertyChanged and a bound view will not
        /// refresh from it.
        /// </summary>
        public bool IsProjectRule { get; set; }

        /// <summary>
        /// Status and the ScopeBoxMode, LevelName, PhaseName, ScopeBoxName, DraftingViewName,
        /// LegendName, ScheduleName, TitleOnSheet and Action setters raise PropertyChanged on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        private string _status = "Ready";
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Candidate templates for this item; FindTemplateInFilter searches this list when
        /// FirstTemplateId changes, so it has to be filled first.
        /// </summary>
        private IEnumerable<ViewTemplateInfo> _filteredTemplates = new List<ViewTemplateInfo>();

        public IEnumerable<ViewTemplateInfo> FilteredTemplates
        {
            get => _filteredTemplates;
            set
            {
                // Compared by reference: assigning a new list with the same contents still raises
                // a change.
                if (!ReferenceEquals(_filteredTemplates, value))
                {
                    _filteredTemplates = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _scopeBoxMode = "Independent View";

        public string ScopeBoxMode
        {
            get => _scopeBoxMode;
            set
            {
                _scopeBoxMode = value;
                OnPropertyChanged();
            }
        }

        private string _viewName = string.Empty;

        public string ViewName
        {
            get => _viewName;
            set
            {
                if (_viewName != value)
                {
                    _viewName = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _parentViewName = string.Empty;

        public string ParentViewName
        {
            get => _parentViewName;
            set
            {
                if (_parentViewName != value)
                {
                    _parentViewName = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _sheetNumber = string.Empty;

        public string SheetNumber
        {
            get => _sheetNumber;
            set
            {
                if (_sheetNumber != value)
                {
                    _sheetNumber = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _sheetName = string.Empty;

        public string SheetName
        {
            get => _sheetName;
            set
            {
                if (_sheetName != value)
                {
                    _sheetName = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _levelName = string.Empty;

        public string LevelName
        {
            get => _levelName;
            set
            {
                _levelName = value;
                OnPropertyChanged();
                // LevelDisplayName prefers this name, so it is refreshed along with it.
                OnPropertyChanged(nameof(LevelDisplayName));
            }
        }
        /// <summary>
        /// Falls back in three steps: LevelName unless blank or the literal "NA", then Level.Name,
        /// then "NA". Example: LevelName "NA" with Level.Name "L01" gives "L01"; both blank gives
        /// "NA".
        /// </summary>
        public string LevelDisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LevelName) && LevelName != "NA")
                    return LevelName;

                if (Level != null && !string.IsNullOrWhiteSpace(Level.Name))
                    return Level.Name;

                return "NA";
            }
        }

        private string _phaseName = string.Empty;

        public string PhaseName
        {
            get => _phaseName;
            set
            {
                _phaseName = value;
                OnPropertyChanged();
            }
        }

        private string _scopeBoxName = string.Empty;

        public string ScopeBoxName
        {
            get => _scopeBoxName;
            set
            {
                _scopeBoxName = value;
                OnPropertyChanged();
                // ScopeBoxDisplayName prefers this name, so it is refreshed along with it.
                OnPropertyChanged(nameof(ScopeBoxDisplayName));
            }
        }

        private string _draftingViewName = string.Empty;

        public string DraftingViewName
        {
            get => _draftingViewName;
            set
            {
                _draftingViewName = value;
                OnPropertyChanged();
            }
        }

        private string _legendName = string.Empty;

        public string LegendName
        {
            get => _legendName;
            set
            {
                _legendName = value;
                OnPropertyChanged();
            }
        }

        private string _scheduleName = string.Empty;

        public string ScheduleName
        {
            get => _scheduleName;
            set
            {
                _scheduleName = value;
                OnPropertyChanged();
            }
        }

        private string _titleBlockName = string.Empty;

        public string TitleBlockName
        {
            get => _titleBlockName;
            set
            {
                if (_titleBlockName != value)
                {
                    _titleBlockName = value;
                    OnPropertyChanged();
                    // TitleBlockDisplayName prefers this name, so it is raised as well.
                    OnPropertyChanged(nameof(TitleBlockDisplayName));
                }
            }
        }

        private string _titleOnSheet = string.Empty;

        public string TitleOnSheet
        {
            get => _titleOnSheet;
            set
            {
                _titleOnSheet = value;
                OnPropertyChanged();
            }
        }

        private int _viewScale = 100;

        public int ViewScale
        {
            get => _viewScale;
            set
            {
                // Defaults to 100; zero or negative scales are ignored without notice, so
                // assigning 0 leaves the previous scale in place.
                if (value <= 0)
                    return;

                if (_viewScale != value)
                {
                    _viewScale = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _viewTitleName = string.Empty;

        public string ViewTitleName
        {
            get => _viewTitleName;
            set
            {
                // A blank or null value is ignored while a non-blank title is stored, so the title
                // can be replaced but not cleared here. Example: stored "Level 1 Plan", assign ""
                // and it stays; stored "", assign null and it becomes "" and, being unchanged,
                // raises nothing.
                if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(_viewTitleName))
                    return;

                // Null is stored as an empty string, so the field never holds null.
                var safeValue = value ?? string.Empty;

                if (_viewTitleName != safeValue)
                {
                    _viewTitleName = safeValue;
                    OnPropertyChanged();
                }
            }
        }

        private string _action = "Create";

        public string Action
        {
            get => _action;
            set
            {
                _action = value;
                OnPropertyChanged();
            }
        }

        public long ScopeBoxId
        {
            get => _scopeBoxId;
            set
            {
                // Only an exact zero is rejected once an id is set; negative values pass, whereas
                // the template and title-block id setters reject anything at or below zero.
                if (value == 0 && _scopeBoxId != 0)
                    return;

                if (_scopeBoxId != value)
                {
                    _scopeBoxId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ScopeBoxDisplayName));
                }
            }
        }

        public long TitleBlockId
        {
            get => _titleBlockId;
            set
            {
                // Once a positive id is stored, zero or negative values are ignored; assigning 0
                // while the id is already 0 changes nothing and raises nothing.
                if (value <= 0 && _titleBlockId > 0)
                    return;

                if (_titleBlockId != value)
                {
                    _titleBlockId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TitleBlockDisplayName));
                }
            }
        }

        public long FirstTemplateId
        {
            get => _firstTemplateId;
            set
            {
                // Same guard as TitleBlockId: a positive id is never replaced by zero or less.
                if (value <= 0 && _firstTemplateId > 0)
                    return;

                if (_firstTemplateId != value)
                {
                    _firstTemplateId = value;

                    // Resolves the object only for a positive id, and only when the cached
                    // template is missing or has a different id; when the FirstTemplate setter
                    // calls in, the ids already match and the lookup is skipped.
                    if (value > 0)
                    {
                        if (_firstTemplate == null || _firstTemplate.Id != value)
                        {
                            var found = FindTemplateInFilter(value);

                            // The id is stored and announced whether or not the lookup matches;
                            // _firstTemplate is replaced only on a match.
                            if (found != null)
                            {
                                _firstTemplate = found;
                            }
                        }
                    }

                    // FirstTemplate and its display name are raised too, since the lookup above
                    // may have swapped the object.
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FirstTemplate));
                    OnPropertyChanged(nameof(FirstTemplateDisplayName));
                }
            }
        }

        public long Template2Id
        {
            get => _template2Id;
            set
            {
                // Same guard as FirstTemplateId but without a lookup: only the id changes here,
                // and the Template2 object changes only through its own setter.
                if (value <= 0 && _template2Id > 0)
                    return;

                if (_template2Id != value)
                {
                    _template2Id = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Template2));
                }
            }
        }

        public long Template3Id
        {
            get => _template3Id;
            set
            {
                // Same guard and id-only update as Template2Id.
                if (value <= 0 && _template3Id > 0)
                    return;

                if (_template3Id != value)
                {
                    _template3Id = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Template3));
                }
            }
        }

        public long SecondTemplateId
        {
            get => _secondTemplateId;
            set
            {
                // Same guard and id-only update as Template2Id.
                if (value <= 0 && _secondTemplateId > 0)
                    return;

                if (_secondTemplateId != value)
                {
                    _secondTemplateId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SecondTemplate));
                }
            }
        }

        public long FinalTemplateId
        {
            get => _finalTemplateId;
            set
            {
                // Same guard and id-only update as Template2Id.
                if (value <= 0 && _finalTemplateId > 0)
                    return;

                if (_finalTemplateId != value)
                {
                    _finalTemplateId = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FinalTemplate));
                }
            }
        }
        public ViewTemplateInfo FirstTemplate
        {
            get => _firstTemplate;
            set
            {
                // Static Equals handles null on either side; whether two distinct template infos
                // count as equal depends on ViewTemplateInfo's Equals.
                if (!Equals(_firstTemplate, value))
                {
                    _firstTemplate = value;
                    // Routes the id through FirstTemplateId so its guard and notifications apply;
                    // because the ids then match, that setter does not search FilteredTemplates.
                    FirstTemplateId = value?.Id ?? 0;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FirstTemplateDisplayName));
                }
            }
        }

        /// <summary>
        /// Yields an empty string rather than null when no template is set.
        /// </summary>
        public string FirstTemplateDisplayName => FirstTemplate?.Name ?? "";

        public ViewTemplateInfo Template2
        {
            get => _template2;
            set
            {
                if (!Equals(_template2, value))
                {
                    _template2 = value;
                    Template2Id = value?.Id ?? 0;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Template2DisplayName));
                }
            }
        }

        public string Template2DisplayName => Template2?.Name ?? "";

        public ViewTemplateInfo Template3
        {
            get => _template3;
            set
            {
                if (!Equals(_template3, value))
                {
                    _template3 = value;
                    Template3Id = value?.Id ?? 0;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Template3DisplayName));
                }
            }
        }

        public string Template3DisplayName => Template3?.Name ?? "";

        public ViewTemplateInfo SecondTemplate
        {
            get => _secondTemplate;
            set
            {
                if (!Equals(_secondTemplate, value))
                {
                    _secondTemplate = value;
                    SecondTemplateId = value?.Id ?? 0;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SecondTemplateDisplayName));
                }
            }
        }

        public string SecondTemplateDisplayName => SecondTemplate?.Name ?? "";

        public ViewTemplateInfo FinalTemplate
        {
            get => _finalTemplate;
            set
            {
                if (!Equals(_finalTemplate, value))
                {
                    _finalTemplate = value;
                    FinalTemplateId = value?.Id ?? 0;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FinalTemplateDisplayName));
                }
            }
        }

        public string FinalTemplateDisplayName => FinalTemplate?.Name ?? "";

        public TitleBlockInfo TitleBlock
        {
            get => _titleBlock;
            set
            {
                if (!Equals(_titleBlock, value))
                {
                    _titleBlock = value;
                    // Writes the field directly, bypassing the TitleBlockId guard, so assigning
                    // null resets the id to 0; the change is announced below.
                    _titleBlockId = value?.Id ?? 0;
                    // Goes through TitleBlockName so its notifications fire; a null title block
                    // sets the name to empty.
                    TitleBlockName = value?.Name ?? "";

                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TitleBlockId));
                    OnPropertyChanged(nameof(TitleBlockDisplayName));
                }
            }
        }

        /// <summary>
        /// A non-blank TitleBlockName wins; otherwise the object's name, otherwise empty. The two
        /// usually agree because the TitleBlock setter copies the name, but TitleBlockName can also
        /// be set on its own.
        /// </summary>
        public string TitleBlockDisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TitleBlockName))
                    return TitleBlockName;

                return TitleBlock?.Name ?? "";
            }
        }

        public ScopeBoxInfo ScopeBox
        {
            get => _scopeBox;
            set
            {
                if (!Equals(_scopeBox, value))
                {
                    _scopeBox = value;
                    // Writes the field directly, bypassing the ScopeBoxId guard, so assigning null
                    // resets the id to 0.
                    _scopeBoxId = value?.Id ?? 0;
                    ScopeBoxName = value?.Name ?? "";

                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ScopeBoxId));
                    OnPropertyChanged(nameof(ScopeBoxDisplayName));
                }
            }
        }

        /// <summary>
        /// Same precedence as TitleBlockDisplayName: a non-blank ScopeBoxName first, then
        /// ScopeBox.Name, then empty.
        /// </summary>
        public string ScopeBoxDisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ScopeBoxName))
                    return ScopeBoxName;

                return ScopeBox?.Name ?? "";
            }
        }
        /// <summary>
        /// Has no equality check and does not touch PhaseId or PhaseName.
        /// </summary>
        public PhaseInfo Phase
        {
            get => _phase;
            set
            {
                _phase = value;
                OnPropertyChanged();
            }
        }

        public RevitViewInfo DraftingView
        {
            get => _draftingView;
            set
            {
                // Views, placements and the rule use ReferenceEquals, unlike the template and
                // title-block setters, which use Equals.
                if (!ReferenceEquals(_draftingView, value))
                {
                    _draftingView = value;
                    OnPropertyChanged();
                }
            }
        }

        public RevitViewInfo Schedule
        {
            get => _schedule;
            set
            {
                if (!ReferenceEquals(_schedule, value))
                {
                    _schedule = value;
                    OnPropertyChanged();
                }
            }
        }

        public RevitViewInfo Legend
        {
            get => _legend;
            set
            {
                if (!ReferenceEquals(_legend, value))
                {
                    _legend = value;
                    OnPropertyChanged();
                }
            }
        }

        public PlacedElementInfo PlaceView1
        {
            get => _placeView1;
            set
            {
                if (!ReferenceEquals(_placeView1, value))
                {
                    _placeView1 = value;
                    OnPropertyChanged();
                }
            }
        }

        public PlacedElementInfo PlaceView2
        {
            get => _placeView2;
            set
            {
                if (!ReferenceEquals(_placeView2, value))
                {
                    _placeView2 = value;
                    OnPropertyChanged();
                }
            }
        }

        public ViewSheetRule Rule
        {
            get => _rule;
            set
            {
                if (!ReferenceEquals(_rule, value))
                {
                    _rule = value;
                    OnPropertyChanged();
                    // DisciplineDisplayName falls back on Rule.Discipline, so it is refreshed with
                    // the rule.
                    OnPropertyChanged(nameof(DisciplineDisplayName));
                }
            }
        }

        /// <summary>
        /// Raises LevelDisplayName because it falls back on Level.Name; LevelId and LevelName are
        /// left untouched.
        /// </summary>
        public LevelInfo Level
        {
            get => _level;
            set
            {
                _level = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LevelDisplayName));
            }
        }

        public long LevelId
        {
            get => _levelId;
            set
            {
                // No guard here: any value, including 0, replaces the stored id.
                if (_levelId != value)
                {
                    _levelId = value;
                    OnPropertyChanged();
                }
            }
        }

        public long PhaseId
        {
            get => _phaseId;
            set
            {
                if (_phaseId != value)
                {
                    _phaseId = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _firstTemplateLogicKey = "";

        public string FirstTemplateLogicKey
        {
            get => _firstTemplateLogicKey;
            set
            {
                if (_firstTemplateLogicKey != value)
                {
                    _firstTemplateLogicKey = value;
                    OnPropertyChanged();
                }
            }
        }
        private string _disciplineCode = "";

        public string DisciplineCode
        {
            get => _disciplineCode;
            set
            {
                if (_disciplineCode != value)
                {
                    _disciplineCode = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisciplineDisplayName));
                }
            }
        }

        /// <summary>
        /// DisciplineCode first, then Rule.Discipline, then "NA". Example: empty code with a rule
        /// discipline of "Electrical" gives "Electrical".
        /// </summary>
        public string DisciplineDisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DisciplineCode))
                    return DisciplineCode;

                if (Rule != null && !string.IsNullOrWhiteSpace(Rule.Discipline))
                    return Rule.Discipline;

                return "NA";
            }
        }
        private string _templateViewKind = "";

        public string TemplateViewKind
        {
            get => _templateViewKind;
            set
            {
                if (_templateViewKind != value)
                {
                    _templateViewKind = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The create and place switches all start true, so a new item performs every step until a
        /// caller turns steps off.
        /// </summary>
        private bool _shouldCreateSheet = true;

        public bool ShouldCreateSheet
        {
            get => _shouldCreateSheet;
            set
            {
                if (_shouldCreateSheet != value)
                {
                    _shouldCreateSheet = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _shouldCreateView = true;

        public bool ShouldCreateView
        {
            get => _shouldCreateView;
            set
            {
                if (_shouldCreateView != value)
                {
                    _shouldCreateView = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _shouldPlaceDraftingView = true;

        public bool ShouldPlaceDraftingView
        {
            get => _shouldPlaceDraftingView;
            set
            {
                if (_shouldPlaceDraftingView != value)
                {
                    _shouldPlaceDraftingView = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _shouldPlaceSchedule = true;

        public bool ShouldPlaceSchedule
        {
            get => _shouldPlaceSchedule;
            set
            {
                if (_shouldPlaceSchedule != value)
                {
                    _shouldPlaceSchedule = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _shouldPlaceLegend = true;

        public bool ShouldPlaceLegend
        {
            get => _shouldPlaceLegend;
            set
            {
                if (_shouldPlaceLegend != value)
                {
                    _shouldPlaceLegend = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _shouldPlaceView1 = true;

        public bool ShouldPlaceView1
        {
            get => _shouldPlaceView1;
            set
            {
                if (_shouldPlaceView1 != value)
                {
                    _shouldPlaceView1 = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool _shouldPlaceView2 = true;

        public bool ShouldPlaceView2
        {
            get => _shouldPlaceView2;
            set
            {
                if (_shouldPlaceView2 != value)
                {
                    _shouldPlaceView2 = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsDuplicateSheetNumber
        {
            get => _isDuplicateSheetNumber;
            set
            {
                if (_isDuplicateSheetNumber != value)
                {
                    _isDuplicateSheetNumber = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsDuplicateViewName
        {
            get => _isDuplicateViewName;
            set
            {
                if (_isDuplicateViewName != value)
                {
                    _isDuplicateViewName = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsGeneralSheet
        {
            get => _isGeneralSheet;
            set
            {
                if (_isGeneralSheet != value)
                {
                    _isGeneralSheet = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Items start checked.
        /// </summary>
        private bool _isChecked = true;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Returns the first template whose id matches; null entries are skipped. A non-positive id
        /// or a null list returns null without scanning.
        /// </summary>
        private ViewTemplateInfo FindTemplateInFilter(long id)
        {
            if (id <= 0 || _filteredTemplates == null)
                return null;

            foreach (var t in _filteredTemplates)
            {
                if (t != null && t.Id == id)
                    return t;
            }

            return null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed, while the
        /// explicit nameof calls raise dependent properties; with no subscribers the
        /// null-conditional invoke does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
