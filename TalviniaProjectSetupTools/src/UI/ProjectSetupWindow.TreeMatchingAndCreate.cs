/*
 * Links rules from rules.json to the project setup tree and drives the Create button. Rules
 * resolve to a discipline node under the first tree root, then to a category node, by exact name,
 * by ViewGroupNaming forms, or by loose keyword aliases on normalized text. Those lookups decide
 * whether a rule is enabled and let a rule's category be unchecked while
 * _suppressTreeCheckSideEffects is held. The click handler validates the Create View and Create
 * Sheet flags and the title block before ExecuteCreation; the helpers below track created sheets
 * and reuse a started Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Talvinia.ProjectSetupTools.Utilities;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Linq;
namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Only the first tree root is searched, and nothing changes if the category is already
        /// unchecked. The previous suppression flag is saved and restored in the finally block, so
        /// a nested call keeps an outer suppression, and a throwing setter can't leave side effects
        /// switched off.
        /// </summary>
        private void UncheckProjectSetupTreeForRule(ViewSheetRule rule)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.ViewGroup) || _treeRoot == null || !_treeRoot.Any())
                return;

            var root = _treeRoot[0];
            if (root == null)
                return;

            var disciplineNode = FindDisciplineNode(root.Children, rule.Discipline, rule.ViewGroup);
            if (disciplineNode == null)
                return;

            var categoryNode = FindMatchingCategoryNode(disciplineNode, rule.ViewGroup);
            if (categoryNode == null || categoryNode.IsChecked == false)
                return;

            bool wasSuppressed = _suppressTreeCheckSideEffects;
            _suppressTreeCheckSideEffects = true;
            try
            {
                categoryNode.IsChecked = false;
            }
            finally
            {
                _suppressTreeCheckSideEffects = wasSuppressed;
            }
        }

        /// <summary>
        /// Defaults to enabled: with no tree, or no discipline node for the rule, it returns true.
        /// Only an explicit false on the root, the discipline or the matched category disables the
        /// rule, checked in that order.
        /// </summary>
        private bool IsRuleEnabledInTree(ViewSheetRule rule)
        {
            if (_treeRoot == null || !_treeRoot.Any())
                return true;

            var root = _treeRoot[0];
            if (root.IsChecked == false)
                return false;

            var disciplineNode = FindDisciplineNode(root.Children, rule.Discipline, rule.ViewGroup);
            // A rule whose discipline has no node in the tree is treated as enabled, not filtered
            // out.
            if (disciplineNode == null)
                return true;

            if (disciplineNode.IsChecked == false)
                return false;

            var categoryNode = FindMatchingCategoryNode(disciplineNode, rule.ViewGroup);
            if (categoryNode != null && categoryNode.IsChecked == false)
                return false;

            return true;
        }

        /// <summary>
        /// Discipline name → D value from the active tree config (first entry per discipline wins).
        /// </summary>
private Dictionary<string, string> BuildTreeDValues()
{
    // Keys ignore case, and ContainsKey keeps the first rule, so "Electrical" then "electrical"
    // yields one entry with the first DValue. Rules with a blank discipline or DValue are skipped.
    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    if (ActiveTreeConfig?.Rules == null)
        return map;

    foreach (var r in ActiveTreeConfig.Rules)
    {
        if (r == null)
            continue;

        if (string.IsNullOrWhiteSpace(r.Discipline))
            continue;

        if (string.IsNullOrWhiteSpace(r.DValue))
            continue;

        if (!map.ContainsKey(r.Discipline))
            map[r.Discipline] = r.DValue.Trim();
    }

    return map;
}

private void EnsureListedScale(int scale)
{
    // Non-positive scales are ignored. A scale of 100 that isn't listed is appended as "1 : 100",
    // and an existing entry with Value 100 stops a duplicate.
    if (scale <= 0 || CommonScales == null)
        return;

    if (CommonScales.Any(s => s != null && s.Value == scale))
        return;

    CommonScales.Add(new ScaleItem
    {
        Value = scale,
        DisplayName = "1 : " + scale,
        IsCustom = false
    });
}
        private string GetTreeConfigDValue(string disciplineName)
        {
            // Takes the first rule for the discipline even if its DValue is blank, returning ""
            // then. BuildTreeDValues would instead skip to a later rule with a value.
            if (string.IsNullOrWhiteSpace(disciplineName) || ActiveTreeConfig?.Rules == null) return "";
            return ActiveTreeConfig.Rules.FirstOrDefault(r => r != null &&
                string.Equals(r.Discipline, disciplineName, StringComparison.OrdinalIgnoreCase))?.DValue?.Trim() ?? "";
        }

        /// <summary>True when tree text or rules.json discipline code matches tree node name.</summary>
        private bool DisciplineNodeMatches(TreeItemViewModel node, string discipline)
        {
            // Three tests in turn: the node name itself, the tree config D value for that name,
            // then GlobalRules.DisciplineCodes. For example, a node "Electrical" with
            // DisciplineCodes["Electrical"] = "E" matches discipline "E".
            if (node == null || string.IsNullOrWhiteSpace(discipline)) return false;
            if (node.Name.Equals(discipline, StringComparison.OrdinalIgnoreCase)) return true;
            var treeD = GetTreeConfigDValue(node.Name);
            if (!string.IsNullOrWhiteSpace(treeD) && treeD.Equals(discipline, StringComparison.OrdinalIgnoreCase)) return true;
            if (GlobalRules?.DisciplineCodes != null &&
                GlobalRules.DisciplineCodes.TryGetValue(node.Name, out var code) &&
                code.Equals(discipline, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Discipline node matching rules.json Discipline (S/A/E/MEP/P) vs tree Structure/Architect/Electrical.
        /// When multiple MEP-matching nodes exist, prefer the one whose ViewGroup category is checked.
        /// </summary>
        private TreeItemViewModel FindDisciplineNode(IEnumerable<TreeItemViewModel> nodes, string discipline, string viewGroup = null)
        {
            // All matching nodes are gathered first, because one code can match several nodes.
            var matches = new List<TreeItemViewModel>();
            foreach (var node in nodes)
            {
                if (DisciplineNodeMatches(node, discipline))
                    matches.Add(node);
            }
            if (matches.Count == 0)
                return null;
            // With one match or no view group there is nothing to choose between. Otherwise the
            // first match whose category for the view group isn't unchecked wins, falling back to
            // the first match.
            if (matches.Count == 1 || string.IsNullOrWhiteSpace(viewGroup))
                return matches[0];

            return matches.FirstOrDefault(m =>
            {
                var cat = FindMatchingCategoryNode(m, viewGroup);
                return cat != null && cat.IsChecked != false;
            }) ?? matches[0];
        }

        /// <summary>
        /// Map rules.json ViewGroup (Electrical Plans / Mechanical Plans) to Revit categories
        /// including legacy prefixed names like Electrical: Floor / Mechanical: Ceiling.
        /// </summary>
        private TreeItemViewModel FindMatchingCategoryNode(TreeItemViewModel disciplineNode, string viewGroup)
        {
            if (string.IsNullOrWhiteSpace(viewGroup) || disciplineNode?.Children == null)
                return null;

            // Uses two passes: the exact, ViewGroupNaming and legacy-prefix tests run over every
            // child first. So an exact match later in the list beats a looser alias match on an
            // earlier child.
            string want = viewGroup.Trim();
            foreach (var cat in disciplineNode.Children)
            {
                if (want.Equals(cat.Name, StringComparison.OrdinalIgnoreCase))
                    return cat;
                if (want.Equals(ViewGroupNaming.CategoryName(cat.Name), StringComparison.OrdinalIgnoreCase))
                    return cat;
                if (ViewGroupNaming.IsLegacyPrefixed(want, disciplineNode.Name, cat.Name))
                    return cat;
            }

            // Second pass uses keyword aliases only when no child matched exactly.
            foreach (var cat in disciplineNode.Children)
            {
                if (IsCategoryAliasMatch(cat.Name, viewGroup))
                    return cat;
            }
            return null;
        }

        private string NormalizeTreeText(string value)
        {
            // Null becomes "". For example "LEGENDS & General-Notes" becomes "legends and general
            // notes", and "Floor/Ceiling" becomes "floor ceiling".
            return (value ?? "")
                .Replace("&", "and")
                .Replace("/", " ")
                .Replace("-", " ")
                .Replace("_", " ")
                .Trim()
                .ToLowerInvariant();
        }

        private bool IsLevelBasedCategory(string category)
        {
            // The fixed label goes in the categoryName slot, so any value containing "floor",
            // "ceiling" or "enlarged" after normalization counts as level-based.
            return IsCategoryAliasMatch("Floor Plan", category)
                || IsCategoryAliasMatch("Ceiling Plan", category)
                || IsCategoryAliasMatch("Enlarged Plan", category);
        }

        private bool IsProjectBasedCategory(string category)
        {
            // A value containing "site", "3d" or "three dimensional" counts as project-based.
            return IsCategoryAliasMatch("Site Plan", category)
                || IsCategoryAliasMatch("3D Views", category);
        }

        private bool IsGeneralSheetCategory(string category)
        {
            // Sheet-only categories, matched by the same keyword tests, such as any value
            // containing "section", "elevation" or "riser".
            return IsCategoryAliasMatch("Sections", category)
                || IsCategoryAliasMatch("Elevations", category)
                || IsCategoryAliasMatch("Cover Sheet", category)
                || IsCategoryAliasMatch("LEGENDS and General Notes", category)
                || IsCategoryAliasMatch("Specifications", category)
                || IsCategoryAliasMatch("Details", category)
                || IsCategoryAliasMatch("Riser Diagrams", category);
        }
        /// <summary>
        /// Match tree category names with rules.json ViewGroup values, handling naming differences like
        /// "LEGENDS and General Notes" = "Legends &amp; Notes", "Specifications" = "Specifications - Electrical".
        /// </summary>
        private bool IsCategoryAliasMatch(string categoryName, string viewGroup)
        {
            // Plain substring tests on normalized text; the first keyword pair found on both sides
            // returns true. For "3D Views" against "Three-Dimensional", vg becomes "three
            // dimensional" and the 3D rule matches.
            var cat = NormalizeTreeText(categoryName);
            var vg = NormalizeTreeText(viewGroup);

            // General Notes
            if (cat.Contains("legend") && (vg.Contains("legend") || vg.Contains("general note") || vg.Contains("notes")))
                return true;
            if (cat.Contains("cover") && vg.Contains("cover")) return true;
            if (cat.Contains("specification") && (vg.Contains("spec") || vg.Contains("specification"))) return true;
            if (cat.Contains("detail") && vg.Contains("detail")) return true;
            if (cat.Contains("riser") && vg.Contains("riser")) return true;

            // Cheap fallbacks for common categories
            if (cat.Contains("floor") && vg.Contains("floor")) return true;
            if (cat.Contains("ceiling") && vg.Contains("ceiling")) return true;
            if (cat.Contains("enlarged") && vg.Contains("enlarged")) return true;
            if (cat.Contains("site") && vg.Contains("site")) return true;
            if (cat.Contains("3d") && (vg.Contains("3d") || vg.Contains("three dimensional"))) return true;
            if (cat.Contains("section") && vg.Contains("section")) return true;
            if (cat.Contains("elevation") && vg.Contains("elevation")) return true;

            return false;
        }
/// <summary>
/// Each flag is read once so the guards and the creation call see the same values.
/// </summary>
private void BtnCreate_Click(object sender, RoutedEventArgs e)
{
    bool createViews  = CreateViewsEnabled;
    bool createSheets = CreateSheetsEnabled;

    if (!createViews && !createSheets)
    {
        System.Windows.MessageBox.Show(
            "Select at least one of Create View or Create Sheet.",
            "Talvinia Tools",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return;
    }
    // Sheets can't be placed without a title block family, so this stops before any creation
    // starts.
    if (createSheets && !SheetCreationService.HasAnyTitleBlockFamily(_doc))
    {
        System.Windows.MessageBox.Show("Please Load Title Block",
            "Talvinia Tools",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return;
    }

    try
    {
        ExecuteCreation(createViews, createSheets);
    }
    catch (Exception ex)
    {
        // Clears any cursor override and refreshes the button state before reporting. A failure in
        // that refresh is swallowed so the error message still appears.
        Mouse.OverrideCursor = null;
        try
        {
            UpdateCreateButtonStateFromPreview();
        }
        catch
        {
        }
        System.Windows.MessageBox.Show(
            "Create Views/Sheets failed:\n" + ex.Message,
            "Talvinia Tools",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
        /// <summary>Lets the dispatcher process pending work at background priority.</summary>
        private void PumpCreateProgress(int done, int total)
        {
            // Invoking an empty delegate at Background priority blocks until queued
            // higher-priority work such as rendering and input has run, so the window can repaint
            // during a long synchronous loop. Errors are ignored.
            try { Dispatcher.Invoke(new Action(delegate { }), System.Windows.Threading.DispatcherPriority.Background); } catch { }
        }


        private static void RegisterCreatedSheet(
            Dictionary<string, ElementId> sheetsByGroup,
            HashSet<string> createdNumbers,
            CreationResult result,
            string groupKey,
            ViewSheet sheet)
        {
            // A blank group key falls back to the sheet number. For example, " " with sheet
            // "E-101" is stored under "E-101".
            if (sheetsByGroup == null || result == null || sheet == null || !sheet.IsValidObject)
                return;
            string key = (groupKey ?? "").Trim();
            if (string.IsNullOrEmpty(key))
                key = (sheet.SheetNumber ?? "").Trim();
            // A key already present returns early, so the same group never increments
            // SheetsCreated twice.
            if (string.IsNullOrEmpty(key) || sheetsByGroup.ContainsKey(key))
                return;

            result.SheetsCreated++;
            string sheetNumber = sheet.SheetNumber ?? key;
            if (!string.IsNullOrEmpty(sheetNumber))
                createdNumbers?.Add(sheetNumber);
            sheetsByGroup[key] = sheet.Id;
        }

        /// <summary>Reuses a started transaction, otherwise disposes it and starts a new one.</summary>
        private Transaction EnsureCreateTransaction(Transaction current, string name)
        {
            // Only a Started transaction is reused. Any other transaction is disposed and a new
            // one is started under the given name. The caller owns the returned transaction and
            // must commit or dispose it.
            if (current != null && current.GetStatus() == TransactionStatus.Started)
                return current;
            if (current != null)
            {
                try { current.Dispose(); } catch { }
            }
            var t = new Transaction(_doc, name);
            t.Start();
            return t;
        }
    }
}
