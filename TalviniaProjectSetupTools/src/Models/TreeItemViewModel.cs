/*
 * Node of a checkbox tree whose check state can be true, false or null for a partly checked group.
 * Setting a definite state pushes it down to every descendant, and then each ancestor recomputes
 * its own state from its children. An ancestor becomes that value when all its children agree, and
 * null otherwise. Each node that actually changes raises PropertyChanged for IsChecked and
 * CheckStateChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Talvinia.ProjectSetupTools.Models;

public class TreeItemViewModel : INotifyPropertyChanged
{
    private string _name;
    private bool _isExpanded = false; 
    private bool? _isChecked = false;

    public TreeItemViewModel(string name, TreeItemViewModel parent = null)
    {
        _name = name;
        Parent = parent;
        Children = new ObservableCollection<TreeItemViewModel>();
    }

    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    public bool? IsChecked
    {
        get => _isChecked;
        set => SetIsChecked(value, true, true);
    }
    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(); }
    }

    public TreeItemViewModel Parent { get; private set; }
    public ObservableCollection<TreeItemViewModel> Children { get; private set; }
    public event EventHandler CheckStateChanged;

    private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
    {
        // Returning on an unchanged value also ends the upward recursion once an ancestor's state
        // stays the same.
        if (value == _isChecked) return;
        _isChecked = value;

        // A null state is not pushed down. Children get only true or false, with updateParent
        // false, so the parent is not re-verified once per child in the middle of the loop.
        if (updateChildren && _isChecked.HasValue)
        {
            foreach (var child in Children)
                child.SetIsChecked(_isChecked, true, false);
        }

        // Runs after the children are updated, so the parent sees this node's final value.
        if (updateParent && Parent != null)
            Parent.VerifyCheckState();

        OnPropertyChanged(nameof(IsChecked));
        CheckStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Example: children [true, true] give true, and [true, false] or [true, null] give null.
    /// </summary>
    private void VerifyCheckState()
    {
        bool? state = null;
        for (int i = 0; i < Children.Count; ++i)
        {
            var current = Children[i].IsChecked;
            if (i == 0)
            {
                state = current;
            }
            else if (state != current)
            {
                state = null;
                break;
            }
        }

        // updateChildren is false so the computed state cannot overwrite the children it came
        // from; updateParent true carries the change further up.
        SetIsChecked(state, false, true);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
