/*
 * Turns the window's current setup into a ProjectSetupProfile that is saved to a JSON file, and
 * applies a loaded profile back onto the window. Saving commits pending grid edits, asks for a
 * file path, builds the profile and passes it to _profileService. Loading does the reverse: it
 * discards pending grid edits, reads the file through _profileService and hands the result to
 * ApplyProfile. ApplyProfile sets _isApplyingProfile and _suppressPreviewRefresh for the duration
 * of the apply and restores them afterwards. Any exception in either button handler is shown in a
 * TaskDialog rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;
using Microsoft.Win32;

namespace Talvinia.ProjectSetupTools.UI
{
    public partial class ProjectSetupWindow : Window
    {
        #region Profile Save and Load

        /// <summary>
        /// Snapshots every bound collection and setting into new profile objects, so later edits in
        /// the window do not change a profile that has already been built. Null strings become ""
        /// so the saved fields are never null.
        /// </summary>
        private ProjectSetupProfile BuildCurrentProfile()
        {
            // Commits any in-progress grid cell or row edit first, so a value still being typed is
            // already in the bound collections when they are read below.
            CommitAllProfileEdits();

            // ProfileVersion is fixed at 8. SavedAtUtc uses the "O" round-trip format, which keeps
            // the time zone designator and full precision.
            var profile = new ProjectSetupProfile
            {
                ProfileVersion = 8,
                ToolVersion = "Talvinia.ProjectSetupTools-Revit2025",
                SavedAtUtc = DateTime.UtcNow.ToString("O"),
                CreateViewsEnabled = CreateViewsEnabled,
                CreateSheetsEnabled = CreateSheetsEnabled,

                LevelPhases = LevelAvailablePhases.Select(ToPhaseProfile).ToList(),
                ProjectPhases = ProjectAvailablePhases.Select(ToPhaseProfile).ToList(),
                GeneralPhases = GeneralAvailablePhases.Select(ToPhaseProfile).ToList()
            };
            // Phases is a separate copy of LevelPhases built from new objects, so the profile
            // carries both lists and editing one list leaves the other unchanged.
            profile.Phases = profile.LevelPhases.Select(p => new SelectablePhaseProfile
            {
                Id = p.Id, RevitName = p.RevitName, OriginalName = p.OriginalName,
                IsSelected = p.IsSelected, PhaseCode = p.PhaseCode, CustomName = p.CustomName, PhaseFilter = p.PhaseFilter
            }).ToList();

            // Level, code and custom names fall back to "" when null, while Id and IsSelected are
            // copied unchanged.
            profile.LevelLevels = LevelAvailableLevels.Select(l => new SelectableLevelProfile
            {
                Id = l.Info.Id, RevitName = l.Info.Name ?? "", IsSelected = l.IsSelected, LevelCode = l.Info.LevelCode ?? "", CustomName = l.Info.CustomName ?? ""
            }).ToList();

            profile.ProjectLevels = ProjectAvailableLevels.Select(l => new SelectableLevelProfile
            {
                Id = l.Info.Id, RevitName = l.Info.Name ?? "", IsSelected = l.IsSelected, LevelCode = l.Info.LevelCode ?? "", CustomName = l.Info.CustomName ?? ""
            }).ToList();

            // Levels mirrors LevelLevels as new objects, in the same way that Phases mirrors
            // LevelPhases.
            profile.Levels = profile.LevelLevels.Select(l => new SelectableLevelProfile
            {
                Id = l.Id, RevitName = l.RevitName, IsSelected = l.IsSelected, LevelCode = l.LevelCode, CustomName = l.CustomName
            }).ToList();

            // Scale is copied as-is, while the text fields get the same null to "" fallback as
            // levels.
            profile.LevelScopeBoxes = LevelAvailableScopeBoxes.Select(s => new SelectableScopeBoxProfile
            {
                Id = s.Info.Id, RevitName = s.Info.Name ?? "", IsSelected = s.IsSelected, ScopeBoxCode = s.Info.ScopeBoxCode ?? "", CustomName = s.Info.CustomName ?? "",
                ViewTitle = s.Info.ViewTitle ?? "", Scale = s.Info.Scale
            }).ToList();

            profile.ProjectScopeBoxes = ProjectAvailableScopeBoxes.Select(s => new SelectableScopeBoxProfile
            {
                Id = s.Info.Id, RevitName = s.Info.Name ?? "", IsSelected = s.IsSelected, ScopeBoxCode = s.Info.ScopeBoxCode ?? "", CustomName = s.Info.CustomName ?? "",
                ViewTitle = s.Info.ViewTitle ?? "", Scale = s.Info.Scale
            }).ToList();

            // ScopeBoxes mirrors LevelScopeBoxes, not ProjectScopeBoxes.
            profile.ScopeBoxes = profile.LevelScopeBoxes.Select(s => new SelectableScopeBoxProfile
            {
                Id = s.Id, RevitName = s.RevitName, IsSelected = s.IsSelected, ScopeBoxCode = s.ScopeBoxCode, CustomName = s.CustomName,
                ViewTitle = s.ViewTitle, Scale = s.Scale
            }).ToList();

            // The three rule scopes are converted independently with ToRuleProfile, in the order
            // of each source collection.
            profile.LevelRules = LevelRules.Select(ToRuleProfile).ToList();
            profile.ProjectRules = ProjectRules.Select(ToRuleProfile).ToList();
            profile.GeneralRules = GeneralRules.Select(ToRuleProfile).ToList();
            profile.NumberingRules.LevelNaming = ToNamingProfile(GlobalRules.LevelNaming);
            profile.NumberingRules.ProjectNaming = ToNamingProfile(GlobalRules.ProjectNaming);
            profile.NumberingRules.GeneralNaming = ToNamingProfile(GlobalRules.GeneralNaming);
            profile.NumberingRules.UseLevelRules = GlobalRules.UseLevelRules;
            profile.NumberingRules.UseProjectRules = GlobalRules.UseProjectRules;
            profile.NumberingRules.UseGeneralRules = GlobalRules.UseGeneralRules;
            // New dictionaries copy the current entries, so the profile's discipline codes and
            // sheet series are detached from GlobalRules.
            profile.NumberingRules.DisciplineCodes = new Dictionary<string, string>(GlobalRules.DisciplineCodes);
            profile.NumberingRules.SheetSeries = new Dictionary<string, string>(GlobalRules.SheetSeries);
            profile.NumberingRules.Custom1 = GlobalRules.Custom1 ?? "";
            profile.NumberingRules.Custom2 = GlobalRules.Custom2 ?? "";

            // Tree expansion states, tree configuration rules and preview overrides are gathered
            // by their own capture helpers.
            profile.ProjectTreeStates = CaptureProjectTreeStates();
            profile.TreeConfigRules = CaptureTreeConfigRules();
            profile.PreviewOverrides = CapturePreviewOverrides();

            // Each selected element is stored as an Id together with a display name. The name is
            // looked up in the current option lists and is "" when the Id is not found there. The
            // view template flag is taken from IsFirstTemplateLogicEnabled.
            profile.GlobalApply = new GlobalApplyProfile
            {
                IsViewTemplateLogicEnabled = IsFirstTemplateLogicEnabled,
                IsGlobalTitleBlockApplyEnabled = IsGlobalTitleBlockApplyEnabled,
                GlobalTitleBlockId = GlobalTitleBlockId,
                GlobalTitleBlockName = GlobalTitleBlock?.Name ?? "",
                IsDependentViewEnabled = IsDependentViewEnabled,
                ApplyMatchlines = ApplyMatchlines,
                DrawMatchlineAsDetailLine = DrawMatchlineAsDetailLine,
                SelectedMatchlineTagId = SelectedMatchlineTagId,
                SelectedMatchlineTagName = AvailableTextNoteTypes.FirstOrDefault(x => x.Id == SelectedMatchlineTagId)?.Name ?? "",
                SelectedMatchlineStyleId = SelectedMatchlineStyleId,
                SelectedMatchlineStyleName = AvailableLineStyles.FirstOrDefault(x => x.GraphicsStyleId == SelectedMatchlineStyleId)?.Name ?? "",
                DependentViewColumnCount = DependentViewColumnCount,
                DependentViewRowCount = DependentViewRowCount,

                DependentViewGroups = DependentViewGroups.Select(row => new DependentViewGroupProfile
                {
                    IsEnabled = row.IsEnabled,
                    ParentScopeBoxId = row.ParentScopeBoxId,
                    ParentScopeBoxName = DependentViewScopeBoxOptions.FirstOrDefault(s => s.Id == row.ParentScopeBoxId)?.Name ?? "",
                    ChildScopeBoxes = row.Cells.Select(c =>
                    {
                        var profileCell = new DependentViewScopeBoxCellProfile
                        {
                            ColumnIndex = c.ColumnIndex,
                            ScopeBoxId = c.SelectedScopeBoxId
                        };

                        // The name is found by searching the window-wide scope box options first,
                        // then the cell's own AvailableScopeBoxes, and is "" if the Id appears in
                        // neither list.
                        profileCell.ScopeBoxName =
                            DependentViewScopeBoxOptions.FirstOrDefault(s => s.Id == c.SelectedScopeBoxId)?.Name
                            ?? c.AvailableScopeBoxes.FirstOrDefault(s => s.Id == c.SelectedScopeBoxId)?.Name
                            ?? "";

                        return profileCell;
                    }).ToList()
                }).ToList()
            };

            // Floor plan and ceiling plan template rows are captured separately through the same
            // helper.
            profile.FloorPlanFirstTemplateCells = CaptureFirstTemplateCells(FloorPlanTemplateLogicRows);
            profile.CeilingPlanFirstTemplateCells = CaptureFirstTemplateCells(CeilingPlanTemplateLogicRows);

            // Rules with no selected field or a blank property name are dropped. For example,
            // three sort rules where one field is unset produce two saved rules.
            profile.PreviewSortRules = PreviewSortingSettings.SortRules
                .Where(r => r.SelectedField != null && !string.IsNullOrWhiteSpace(r.SelectedField.PropertyName))
                .Select(r => new PreviewSortRuleProfile
                {
                    FieldPropertyName = r.SelectedField?.PropertyName ?? "",
                    IsAscending = r.IsAscending,
                    ShowHeader = r.ShowHeader,
                    BlankLine = r.BlankLine
                }).ToList();
            profile.PreviewItemizeEveryInstance = PreviewSortingSettings.ItemizeEveryInstance;
            profile.PreviewGlobalSearchFilter = PreviewGlobalSearchFilter;

            // Filter rules are filtered the same way. A missing operator is saved as "Contains"
            // and a null value is saved as "".
            profile.PreviewFilterRules = PreviewFilteringSettings.FilterRules
                .Where(r => r.SelectedField != null && !string.IsNullOrWhiteSpace(r.SelectedField.PropertyName))
                .Select(r => new PreviewFilterRuleProfile
                {
                    FieldPropertyName = r.SelectedField?.PropertyName ?? "",
                    OperatorKey = r.SelectedOperator?.OperatorKey ?? "Contains",
                    Value = r.Value ?? ""
                }).ToList();

            return profile;
        }

        /// <summary>
        /// Writes the window state to a JSON file the user picks. Cancelling the dialog leaves
        /// everything unchanged.
        /// </summary>
        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Edits are committed here before the modal dialog opens, and BuildCurrentProfile
                // commits them again after it closes.
                CommitAllProfileEdits();

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Talvinia Tools Project Setup Profile",
                    Filter = "JSON Profile (*.json)|*.json",
                    DefaultExt = ".json",
                    FileName = "TalviniaProjectSetupProfile.json"
                };

                // ShowDialog returns a nullable bool, so only an explicit true continues. Both
                // Cancel and null do nothing.
                if (dialog.ShowDialog() == true)
                {
                    var profile = BuildCurrentProfile();
                    _profileService.SaveProfile(profile, dialog.FileName);
                    WpfDialogUtils.ShowInfo("Profile saved successfully.", "Information");
                }
            }
            catch (Exception ex)
            {
                // Failures from the dialog, the profile build or the file write all end here, and
                // the message is shown to the user.
                TaskDialog.Show("Talvinia Tools Project Setup", $"Failed to save profile:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the window state with a profile read from a JSON file the user picks.
        /// </summary>
        private void BtnLoadProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Load Talvinia Tools Project Setup Profile",
                    Filter = "JSON Profile (*.json)|*.json",
                    DefaultExt = ".json"
                };

                if (dialog.ShowDialog() == true)
                {
                    // Pending grid edits are discarded rather than committed, so a half-typed
                    // value is not written into collections the profile is about to replace. This
                    // happens before the read, so the edits are lost even if loading then fails.
                    CancelAllProfileEdits();
                    // A null result passes through to ApplyProfile, which ignores it, and the
                    // success message is still shown.
                    var profile = _profileService.LoadProfile(dialog.FileName);
                    ApplyProfile(profile);
                    WpfDialogUtils.ShowInfo("Profile loaded successfully.", "Information");
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Talvinia Tools Project Setup", $"Failed to load profile:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Abandons edits in every grid. Each grid is handled in its own empty catch, so a failure
        /// on one grid does not stop the rest, and a null grid is skipped.
        /// </summary>
        private void CancelAllProfileEdits()
        {
            try
            {
                // Moves logical focus to the window itself, so no editing control keeps keyboard
                // focus.
                System.Windows.Input.Keyboard.ClearFocus();
                System.Windows.Input.FocusManager.SetFocusedElement(this, this);
            }
            catch
            {
            }

            try
            {
                // The cell edit is cancelled first and then the row edit, which reverts the whole
                // row's pending changes.
                dgPhases?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgPhases?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            try
            {
                dgLevels?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgLevels?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            try
            {
                dgScopeBoxes?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgScopeBoxes?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            try
            {
                dgRulesPerLevel?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgRulesPerLevel?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            try
            {
                dgRulesPerProject?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgRulesPerProject?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            try
            {
                dgGeneralRules?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgGeneralRules?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            try
            {
                dgPreview?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                dgPreview?.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies a profile while preview refresh is held off. A null profile does nothing.
        /// </summary>
        private void ApplyProfile(ProjectSetupProfile profile)
        {
            if (profile == null)
                return;

            // The previous suppression value is kept so it can be restored afterwards instead of
            // forcing it to false, while _isApplyingProfile is always reset to false.
            bool previousSuppressPreviewRefresh = _suppressPreviewRefresh;
            _isApplyingProfile = true;
            _suppressPreviewRefresh = true;

            try
            {
                // Stops any pending debounced preview refresh, so it cannot fire while collections
                // are half replaced.
                _previewDebounceTimer?.Stop();
                ApplyProfileCore(profile);
            }
            finally
            {
                // These flags are reset in finally, so they are restored even if ApplyProfileCore
                // throws. The exception then reaches the load handler's catch.
                _isApplyingProfile = false;
                _suppressPreviewRefresh = previousSuppressPreviewRefresh;
            }
        }
        #endregion
    }
}
