/*
 * Bindable row of string settings for one configuration rule, with change notification for the UI
 * and System.Text.Json serialization of everything not marked JsonIgnore. Template and list fields
 * default to "NA", and their setters turn blank input into "NA". Three multi-select item lists are
 * kept in step with comma-separated string properties. Setting the string selects the matching
 * items, and reading it returns the selected names, falling back to the stored text. CloneData
 * copies only the serialized data, filling blanks with the same defaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Talvinia.ProjectSetupTools.Models;

public class TreeConfigRule : INotifyPropertyChanged
{
    private string _discipline = string.Empty;
    private string _name = string.Empty;
    /// <summary>
    /// "Per Level" and "1" are also the values CloneData restores when these fields are blank.
    /// </summary>
    private string _ruleType = "Per Level";
    private string _dValue = string.Empty;
    private string _typeValue = string.Empty;
    private string _hashValue = "1";
    private string _viewType = "NA";
    private string _template2 = "NA";
    private string _template3 = "NA";
    private string _finalTemplate = "NA";
    private string _draftingView = "NA";
    private string _schedule = "NA";
    private string _legend = "NA";
    private ObservableCollection<string> _filteredTemplates = new ObservableCollection<string>();

    /// <summary>
    /// These lists are not serialized; only the string forms DraftingView, Schedule and Legend
    /// persist the selection.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<MultiSelectStringInfo> DraftingViews { get; } = new ObservableCollection<MultiSelectStringInfo>();
    [JsonIgnore]
    public ObservableCollection<MultiSelectStringInfo> Schedules { get; } = new ObservableCollection<MultiSelectStringInfo>();
    [JsonIgnore]
    public ObservableCollection<MultiSelectStringInfo> Legends { get; } = new ObservableCollection<MultiSelectStringInfo>();

    public string Discipline
    {
        get => _discipline;
        set { _discipline = value; OnPropertyChanged(); }
    }

    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    public string RuleType
    {
        get => _ruleType;
        set { _ruleType = value; OnPropertyChanged(); }
    }

    public string DValue
    {
        get => _dValue;
        set { _dValue = value; OnPropertyChanged(); }
    }

    public string TypeValue
    {
        get => _typeValue;
        set { _typeValue = value; OnPropertyChanged(); }
    }

    public string HashValue
    {
        get => _hashValue;
        set { _hashValue = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Unlike the template setters, ViewType keeps blank values as given; they become "NA" only in
    /// CloneData.
    /// </summary>
    public string ViewType
    {
        get => _viewType;
        set { _viewType = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// OrNA maps null or whitespace to "NA", so the template fields never hold blank text.
    /// </summary>
    public string Template2
    {
        get => _template2;
        set { _template2 = OrNA(value); OnPropertyChanged(); }
    }

    public string Template3
    {
        get => _template3;
        set { _template3 = OrNA(value); OnPropertyChanged(); }
    }

    public string FinalTemplate
    {
        get => _finalTemplate;
        set { _finalTemplate = OrNA(value); OnPropertyChanged(); }
    }

    /// <summary>
    /// Reading prefers live selection: if any DraftingViews item is selected, their names joined by
    /// ", " are returned, otherwise the stored text. Writing stores the text and then re-selects
    /// items by name.
    /// </summary>
    public string DraftingView
    {
        get => BuildDisplay(DraftingViews, _draftingView);
        set
        {
            _draftingView = OrNA(value);
            // Items added to DraftingViews after this runs are not selected by it; the setter has
            // to run again.
            ApplySelection(DraftingViews, _draftingView);
            OnPropertyChanged();
        }
    }

    public string Schedule
    {
        get => BuildDisplay(Schedules, _schedule);
        set
        {
            _schedule = OrNA(value);
            ApplySelection(Schedules, _schedule);
            OnPropertyChanged();
        }
    }

    public string Legend
    {
        get => BuildDisplay(Legends, _legend);
        set
        {
            _legend = OrNA(value);
            ApplySelection(Legends, _legend);
            OnPropertyChanged();
        }
    }

    [JsonIgnore]
    public ObservableCollection<string> FilteredTemplates
    {
        get => _filteredTemplates;
        set { _filteredTemplates = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The clone starts with empty item lists and FilteredTemplates. DraftingView, Schedule and
    /// Legend therefore carry this instance's display text, meaning the selected names if any, as
    /// their stored value.
    /// </summary>
    public TreeConfigRule CloneData()
    {
        return new TreeConfigRule
        {
            Discipline = Discipline ?? "",
            Name = Name ?? "",
            RuleType = string.IsNullOrWhiteSpace(RuleType) ? "Per Level" : RuleType,
            DValue = DValue ?? "",
            TypeValue = TypeValue ?? "",
            HashValue = string.IsNullOrWhiteSpace(HashValue) ? "1" : HashValue,
            ViewType = OrNA(ViewType),
            Template2 = OrNA(Template2),
            Template3 = OrNA(Template3),
            FinalTemplate = OrNA(FinalTemplate),
            DraftingView = DraftingView,
            Schedule = Schedule,
            Legend = Legend
        };
    }

    private static string OrNA(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "NA" : value;
    }

    /// <summary>
    /// Example: items A (selected), B and C (selected) give "A, C"; with nothing selected and a
    /// blank stored value the result is "NA".
    /// </summary>
    private static string BuildDisplay(IEnumerable<MultiSelectStringInfo> items, string stored)
    {
        var selectedNames = items.Where(x => x.IsSelected).Select(x => x.Name).ToList();
        if (selectedNames.Count > 0)
            return string.Join(", ", selectedNames);

        return string.IsNullOrWhiteSpace(stored) ? "NA" : stored;
    }

    /// <summary>
    /// "NA" clears every selection. "A, B" splits on commas and trims to A and B. The match is
    /// exact and case-sensitive, and names with no matching item are ignored.
    /// </summary>
    private static void ApplySelection(IEnumerable<MultiSelectStringInfo> items, string stored)
    {
        var names = stored == "NA"
            ? new List<string>()
            : stored.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();

        foreach (var item in items)
            item.IsSelected = names.Contains(item.Name);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
