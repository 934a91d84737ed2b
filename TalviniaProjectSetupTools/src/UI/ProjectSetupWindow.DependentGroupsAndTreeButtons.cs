/*
 * Reports, from the dependent view group rows, which scope boxes each enabled row selects, which
 * row a given scope box belongs to and a row's parent scope box, and handles numeric input and the
 * tree-configuration buttons. Editing and resetting the tree both replace ActiveTreeConfig, then
 * call LoadTree and then ApplyTreeConfigToRulesAndPreview, in that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow
    {
        /// <summary>
        /// A row appears only if it is enabled and has at least one positive scope box id, and each
        /// row's ids are deduplicated, so cells selecting 5, 5 and 0 give that row the list [5].
        /// Keys are RowIndex values.
        /// </summary>
        public Dictionary<int, List<long>> GetEnabledDependentGroups()
        {
            var result = new Dictionary<int, List<long>>();

            foreach (var row in DependentViewGroups)
            {
                if (!row.IsEnabled)
                    continue;

                var ids = row.Cells
                    .Where(c => c.SelectedScopeBoxId > 0)
                    .Select(c => c.SelectedScopeBoxId)
                    .Distinct()
                    .ToList();

                if (ids.Any())
                    result[row.RowIndex] = ids;
            }

            return result;
        }

        public int GetDependentGroupRowForScopeBox(long scopeBoxId)
        {
            // Non-positive ids never match a row. Otherwise the first enabled row with a cell
            // selecting the id wins, and disabled rows are skipped.
            if (scopeBoxId <= 0)
                return -1;

            foreach (var row in DependentViewGroups)
            {
                if (!row.IsEnabled)
                    continue;

                if (row.Cells.Any(c => c.SelectedScopeBoxId == scopeBoxId))
                    return row.RowIndex;
            }

            return -1;
        }

        public long GetParentScopeBoxIdForGroup(int rowIndex)
        {
            var row = DependentViewGroups.FirstOrDefault(r => r.RowIndex == rowIndex);
            if (row == null)
                return 0;

            // Returns 0 both when no row has this index and when the parent id is zero or
            // negative, so 0 means no parent.
            return row.ParentScopeBoxId > 0 ? row.ParentScopeBoxId : 0;
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks typed text that doesn't parse as an int: "7" passes, while "a" or "." is
            // rejected.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void DependentViewDimension_LostFocus(object sender, RoutedEventArgs e)
        {
            // Pushes the text to the bound source as soon as focus leaves the box.
            if (sender is TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void BtnEditTree_Click(object sender, RoutedEventArgs e)
        {
            var win = new TreeConfigWindow(
                ActiveTreeConfig,
                AvailableViewTypes.Select(v => v.Name),
                AvailableViewTemplates,
                AvailableDraftingViews.Select(v => v.Name),
                AvailableSchedules.Select(v => v.Name),
                AvailableLegends.Select(v => v.Name))
            {
                Owner = this
            };

            if (win.ShowDialog() == true)
            {
                // A null Config from the dialog keeps the current configuration.
                ActiveTreeConfig = win.Config ?? ActiveTreeConfig;

                // The edited config is saved here only when the dialog requested a global save.
                if (win.IsGlobalSaveRequested)
                    SaveTreeConfig();

                LoadTree();
                ApplyTreeConfigToRulesAndPreview();
            }
        }

        private void BtnResetTree_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Are you sure you want to reset the Project Setup Tree to default? Saved-for-future customizations will be cleared.",
                "Reset Tree",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                ActiveTreeConfig = ProjectSetupTreeConfig.CreateDefault();
                // The default is saved right away, which replaces any stored customizations before
                // the tree reloads.
                SaveTreeConfig();
                LoadTree();
                ApplyTreeConfigToRulesAndPreview();
            }
        }
    }
}
