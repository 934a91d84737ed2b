/*
 * Converts the setup window's live state into flat, serializable profile objects, and applies two
 * kinds of saved profile back to the window. The state covered is naming settings, view/sheet
 * rules, tree configuration rules, edited preview rows, tree checkbox states, first-template
 * matrix cells and phases. The capture methods read the window's `ActiveTreeConfig`,
 * `PreviewItems` and `_treeRoot` members. `ApplyTreeConfigRules` replaces `ActiveTreeConfig`,
 * saves it and reloads the tree. Preview overrides are stored under a seven-part pipe-joined key,
 * and its first part plus its last three parts form a shorter identity.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Talvinia.ProjectSetupTools.UI
{
	public partial class ProjectSetupWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Picks a default short label for a phase. The checks run in a fixed order: an exact
		/// "Existing" gives "", a name containing "New" or "Construction" gives "NEW", a name
		/// containing "Demo" gives "DEMO", and any other name is upper-cased. For example, "New
		/// Construction" gives "NEW", "Phase 2" gives "PHASE 2", and "New Demo" gives "NEW" because
		/// the New test runs first.
		/// </summary>
		private static string GetDefaultPhaseCustomName(PhaseInfo info)
		{
			if (info == null)
				return "";

			string name = info.Name ?? "";
			string orig = info.OriginalName ?? "";

			// Only an exact, case-insensitive match counts here, so "Existing Demo" skips this
			// branch and ends up as "DEMO".
			if (name.Equals("Existing", StringComparison.OrdinalIgnoreCase) ||
				orig.Equals("Existing", StringComparison.OrdinalIgnoreCase))
			{
				return "";
			}

			if (name.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0 ||
				name.IndexOf("Construction", StringComparison.OrdinalIgnoreCase) >= 0 ||
				orig.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0 ||
				orig.IndexOf("Construction", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return "NEW";
			}

			if (name.Equals("Demo", StringComparison.OrdinalIgnoreCase) ||
				orig.Equals("Demo", StringComparison.OrdinalIgnoreCase) ||
				name.Equals("Demolition", StringComparison.OrdinalIgnoreCase) ||
				orig.Equals("Demolition", StringComparison.OrdinalIgnoreCase) ||
				name.IndexOf("Demo", StringComparison.OrdinalIgnoreCase) >= 0 ||
				orig.IndexOf("Demo", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return "DEMO";
			}

			// Only `Name` is used for the fallback: a blank `Name` with a non-blank `OriginalName`
			// still gives "".
			if (!string.IsNullOrWhiteSpace(name))
				return name.ToUpperInvariant();

			return "";
		}

		/// <summary>
		/// A non-blank custom name set by the user wins. Otherwise the derived default is saved, so
		/// a saved profile always carries a label unless the phase has no usable name.
		/// </summary>
		private static string ResolvePhaseCustomNameForSave(PhaseInfo info)
		{
			if (info == null)
				return "";

			if (!string.IsNullOrWhiteSpace(info.CustomName))
				return info.CustomName;

			return GetDefaultPhaseCustomName(info);
		}


		/// <summary>
		/// Joins seven parts in this order: rule instance id, sheet number, sheet name, view name,
		/// level id, phase id and scope box id. Null strings become "", so the part count stays at
		/// seven. Example: "R1|A101|Plan|L1 Plan|311|42|0".
		/// </summary>
		private string BuildPreviewOverrideKey(PreviewItem item)
		{
			return string.Join("|", new[]
			{
				item.Rule?.RuleInstanceId ?? "",
				item.SheetNumber ?? "",
				item.SheetName ?? "",
				item.ViewName ?? "",
				item.LevelId.ToString(),
				item.PhaseId.ToString(),
				item.ScopeBoxId.ToString()
			});
		}

		/// <summary>
		/// Keeps the first part and the last three parts, which gives the rule id plus the level,
		/// phase and scope box ids and drops the editable names. Counting from the end keeps the
		/// ids in place even when a name contains a pipe. Example: "R1|A101|Plan|L1 Plan|311|42|0"
		/// becomes "R1|311|42|0". A key with fewer than seven parts gives "".
		/// </summary>
		private static string PreviewOverrideIdentity(string key)
		{
			if (string.IsNullOrEmpty(key))
				return "";

			var parts = key.Split('|');
			return parts.Length >= 7
				? string.Join("|", parts[0], parts[parts.Length - 3], parts[parts.Length - 2], parts[parts.Length - 1])
				: "";
		}

		/// <summary>
		/// A null settings object yields a default profile, and null rule strings are stored as "".
		/// </summary>
		private NamingSettingsProfile ToNamingProfile(NamingSettings naming)
		{
			if (naming == null)
				return new NamingSettingsProfile();

			return new NamingSettingsProfile
			{
				SheetNumberRule = naming.SheetNumberRule ?? "",
				SheetNameRule = naming.SheetNameRule ?? "",
				ViewNameRule = naming.ViewNameRule ?? "",
				TitleOnSheetRule = naming.TitleOnSheetRule ?? "",
				UseCustomViewName = naming.UseCustomViewName,
				UseTitleOnSheet = naming.UseTitleOnSheet
			};
		}

		/// <summary>
		/// Does nothing if either argument is null. Otherwise it overwrites all six naming fields,
		/// replacing null rule strings with "".
		/// </summary>
		private void ApplyNamingProfile(NamingSettings naming, NamingSettingsProfile profile)
		{
			if (naming == null || profile == null)
				return;

			naming.SheetNumberRule = profile.SheetNumberRule ?? "";
			naming.SheetNameRule = profile.SheetNameRule ?? "";
			naming.ViewNameRule = profile.ViewNameRule ?? "";
			naming.TitleOnSheetRule = profile.TitleOnSheetRule ?? "";
			naming.UseCustomViewName = profile.UseCustomViewName;
			naming.UseTitleOnSheet = profile.UseTitleOnSheet;
		}

		/// <summary>
		/// `rule` and its `DraftingViews`, `Schedules` and `Legends` collections must be non-null.
		/// Each missing referenced element is stored as id 0 with an empty name. Drafting views,
		/// schedules and legends go into the list fields, holding only the selected entries, while
		/// their single-value fields are written as 0 and "". `PlanViewType` is stored as its enum
		/// name.
		/// </summary>
		private ViewSheetRuleProfile ToRuleProfile(ViewSheetRule rule)
		{
			return new ViewSheetRuleProfile
			{
				RuleInstanceId = rule.RuleInstanceId,
				Use = rule.Use,
				Discipline = rule.Discipline ?? "",
				SubDiscipline = rule.SubDiscipline ?? "",
				ViewGroup = rule.ViewGroup ?? "",
				RuleNumber = rule.RuleNumber ?? "",
				Name = "",
				SheetNumberRule = rule.SheetNumberRule ?? "",
				SheetNameRule = rule.SheetNameRule ?? "",
				ViewNameRule = rule.ViewNameRule ?? "",
				TitleOnSheetRule = rule.TitleOnSheetRule ?? "",
				PlanViewType = rule.PlanViewType.ToString(),
				CreateView = rule.CreateView,
				CreateSheet = rule.CreateSheet,
				PlaceViewOnSheet = rule.PlaceViewOnSheet,
				IsGeneralSheet = rule.IsGeneralSheet,
				RevitViewTypeId = rule.RevitViewType?.Id ?? 0,
				RevitViewTypeName = rule.RevitViewType?.Name ?? "",
				TitleBlockId = rule.TitleBlock?.Id ?? 0,
				TitleBlockName = rule.TitleBlock?.Name ?? "",
				Template2Id = rule.Template2?.Id ?? 0,
				Template2Name = rule.Template2?.Name ?? "",
				Template3Id = rule.Template3?.Id ?? 0,
				Template3Name = rule.Template3?.Name ?? "",
				ViewTemplateId = rule.ViewTemplate?.Id ?? 0,
				ViewTemplateName = rule.ViewTemplate?.Name ?? "",
				TargetLevelId = rule.TargetLevel?.Id ?? 0,
				TargetLevelName = rule.TargetLevel?.Name ?? "",
				PhaseId = rule.Phase?.Id ?? 0,
				PhaseName = rule.Phase?.Name ?? "",
				ScopeBoxId = rule.ScopeBox?.Id ?? 0,
				ScopeBoxName = rule.ScopeBox?.Name ?? "",
				ScopeBoxMode = rule.ScopeBoxMode ?? "",
				DraftingViewId = 0,
				DraftingViewName = "",
				DraftingViewIds = (from x in rule.DraftingViews
								   where x.IsSelected
								   select x.Info.Id).ToList(),
				DraftingViewNames = (from x in rule.DraftingViews
									 where x.IsSelected
									 select x.Info.Name).ToList(),
				ScheduleId = 0,
				ScheduleName = "",
				ScheduleIds = (from x in rule.Schedules
							   where x.IsSelected
							   select x.Info.Id).ToList(),
				ScheduleNames = (from x in rule.Schedules
								 where x.IsSelected
								 select x.Info.Name).ToList(),
				LegendId = 0,
				LegendName = "",
				LegendIds = (from x in rule.Legends
							 where x.IsSelected
							 select x.Info.Id).ToList(),
				LegendNames = (from x in rule.Legends
							   where x.IsSelected
							   select x.Info.Name).ToList(),
				PlaceView1Id = rule.PlaceView1?.Id ?? 0,
				PlaceView1Name = rule.PlaceView1?.Name ?? "",
				PlaceView1Type = rule.PlaceView1?.Type ?? "",
				PlaceView2Id = rule.PlaceView2?.Id ?? 0,
				PlaceView2Name = rule.PlaceView2?.Name ?? "",
				PlaceView2Type = rule.PlaceView2?.Type ?? "",
				Multiplier = rule.Multiplier,
				IsMultiplierChild = rule.IsMultiplierChild,
				MultiplierParentId = rule.MultiplierParentId ?? "",
				MultiplierIndex = rule.MultiplierIndex
			};
		}

		/// <summary>
		/// Returns an empty list when there is no active config. `RuleType` defaults to "Per Level"
		/// and `HashValue` to "1" when null. The four view and template fields become "NA" when
		/// blank, but `DraftingView`, `Schedule` and `Legend` become "NA" only when null, so
		/// whitespace values are kept as they are.
		/// </summary>
		private List<TreeConfigRuleProfile> CaptureTreeConfigRules()
		{
			if (ActiveTreeConfig?.Rules == null)
				return new List<TreeConfigRuleProfile>();

			return ActiveTreeConfig.Rules.Select(r => new TreeConfigRuleProfile
			{
				Discipline = r.Discipline ?? "",
				Name = r.Name ?? "",
				RuleType = r.RuleType ?? "Per Level",
				DValue = r.DValue ?? "",
				TypeValue = r.TypeValue ?? "",
				HashValue = r.HashValue ?? "1",

				ViewType = string.IsNullOrWhiteSpace(r.ViewType) ? "NA" : r.ViewType,
				Template2 = string.IsNullOrWhiteSpace(r.Template2) ? "NA" : r.Template2,
				Template3 = string.IsNullOrWhiteSpace(r.Template3) ? "NA" : r.Template3,
				FinalTemplate = string.IsNullOrWhiteSpace(r.FinalTemplate) ? "NA" : r.FinalTemplate,
				DraftingView = r.DraftingView ?? "NA",
				Schedule = r.Schedule ?? "NA",
				Legend = r.Legend ?? "NA"
			}).ToList();
		}

		/// <summary>
		/// A null or empty saved list leaves the current tree configuration untouched instead of
		/// clearing it. Here every blank field, not only a null one, falls back to its default.
		/// </summary>
		private void ApplyTreeConfigRules(List<TreeConfigRuleProfile> saved)
		{
			if (saved == null || saved.Count == 0)
				return;

			var newConfig = new ProjectSetupTreeConfig();

			foreach (var s in saved)
			{
				newConfig.Rules.Add(new TreeConfigRule
				{
					Discipline = s.Discipline ?? "",
					Name = s.Name ?? "",
					RuleType = string.IsNullOrWhiteSpace(s.RuleType) ? "Per Level" : s.RuleType,
					DValue = s.DValue ?? "",
					TypeValue = s.TypeValue ?? "",
					HashValue = string.IsNullOrWhiteSpace(s.HashValue) ? "1" : s.HashValue,

					ViewType = string.IsNullOrWhiteSpace(s.ViewType) ? "NA" : s.ViewType,
					Template2 = string.IsNullOrWhiteSpace(s.Template2) ? "NA" : s.Template2,
					Template3 = string.IsNullOrWhiteSpace(s.Template3) ? "NA" : s.Template3,
					FinalTemplate = string.IsNullOrWhiteSpace(s.FinalTemplate) ? "NA" : s.FinalTemplate,
					DraftingView = string.IsNullOrWhiteSpace(s.DraftingView) ? "NA" : s.DraftingView,
					Schedule = string.IsNullOrWhiteSpace(s.Schedule) ? "NA" : s.Schedule,
					Legend = string.IsNullOrWhiteSpace(s.Legend) ? "NA" : s.Legend
				});
			}

			// The new config is assigned before the save and reload calls below run.
			ActiveTreeConfig = newConfig;

			// A save failure is swallowed, so the tree is still reloaded from the applied rules.
			try
			{
				SaveTreeConfig();
			}
			catch
			{
			}

			LoadTree();
		}

		/// <summary>
		/// Saves only preview rows that carry at least one override-like value. Names are taken
		/// from the row's stored name first, then from the referenced object's name, then "".
		/// </summary>
		private List<PreviewOverrideProfile> CapturePreviewOverrides()
		{
			var result = new List<PreviewOverrideProfile>();

			if (PreviewItems == null)
				return result;

			foreach (var item in PreviewItems)
			{
				if (item == null)
					continue;

				// A scope box counts when its id is non-zero, so negative ids count too. A
				// non-blank sheet number or view name alone is enough to save the row.
				bool changed =
					item.FirstTemplateId > 0 ||
					item.Template2Id > 0 ||
					item.Template3Id > 0 ||
					item.SecondTemplateId > 0 ||
					item.FinalTemplateId > 0 ||
					item.TitleBlockId > 0 ||
					item.ScopeBoxId != 0 ||
					item.ViewScale > 0 ||
					!string.IsNullOrWhiteSpace(item.SheetNumber) ||
					!string.IsNullOrWhiteSpace(item.ViewName);

				if (!changed)
					continue;

				result.Add(new PreviewOverrideProfile
				{
					Key = BuildPreviewOverrideKey(item),

					SheetNumber = item.SheetNumber ?? "",
					SheetName = item.SheetName ?? "",
					ViewName = item.ViewName ?? "",

					TitleBlockId = item.TitleBlockId,
					TitleBlockName = item.TitleBlockName ?? item.TitleBlock?.Name ?? "",

					ScopeBoxId = item.ScopeBoxId,
					ScopeBoxName = item.ScopeBoxName ?? item.ScopeBox?.Name ?? "",

					Scale = item.ViewScale,

					FirstTemplateId = item.FirstTemplateId,
					FirstTemplateName = item.FirstTemplate?.Name ?? "",

					Template2Id = item.Template2Id,
					Template2Name = item.Template2?.Name ?? "",

					Template3Id = item.Template3Id,
					Template3Name = item.Template3?.Name ?? "",

					SecondTemplateId = item.SecondTemplateId,
					SecondTemplateName = item.SecondTemplate?.Name ?? "",

					FinalTemplateId = item.FinalTemplateId,
					FinalTemplateName = item.FinalTemplate?.Name ?? "",
					PlaceView1Id = item.PlaceView1?.Id ?? 0,
					PlaceView1Name = item.PlaceView1?.Name ?? "",
					PlaceView1Type = item.PlaceView1?.Type ?? "",

					PlaceView2Id = item.PlaceView2?.Id ?? 0,
					PlaceView2Name = item.PlaceView2?.Name ?? "",
					PlaceView2Type = item.PlaceView2?.Type ?? ""
				});
			}

			return result;
		}

		/// <summary>
		/// Walks each root node depth-first, recording every node (parent before children) with its
		/// slash-joined path.
		/// </summary>
		private List<TreeCheckStateProfile> CaptureProjectTreeStates()
		{
			var result = new List<TreeCheckStateProfile>();

			foreach (var node in _treeRoot)
				CaptureProjectTreeState(node, "", result);

			return result;
		}

		private void CaptureProjectTreeState(
			TreeItemViewModel node,
			string parentPath,
			List<TreeCheckStateProfile> result)
		{
			// A top-level node's path is just its name. For example, a child "Floor Plans" under
			// "Architecture" is stored as "Architecture/Floor Plans".
			string path = string.IsNullOrWhiteSpace(parentPath)
				? node.Name
				: parentPath + "/" + node.Name;

			// A `null` (indeterminate) check state is saved as false, the same as unchecked.
			result.Add(new TreeCheckStateProfile
			{
				Path = path,
				IsChecked = node.IsChecked == true
			});

			foreach (var child in node.Children)
				CaptureProjectTreeState(child, path, result);
		}

		/// <summary>
		/// Flattens the matrix rows into cells and keeps only the cells with a chosen template (id
		/// above 0). `rows` and each row's `Cells` must be non-null.
		/// </summary>
		private List<FirstTemplateMatrixCellProfile> CaptureFirstTemplateCells(
			IEnumerable<FirstViewTemplateLogicRow> rows)
		{
			var result = new List<FirstTemplateMatrixCellProfile>();

			foreach (var row in rows)
			{
				foreach (var cell in row.Cells)
				{
					if (cell.SelectedTemplateId <= 0)
						continue;

					result.Add(new FirstTemplateMatrixCellProfile
					{
						Key = cell.Key ?? "",
						LevelId = cell.LevelId,
						PhaseId = cell.PhaseId,
						DisciplineCode = cell.DisciplineCode ?? "",
						ViewKind = cell.ViewKind ?? "",
						SelectedTemplateId = cell.SelectedTemplateId,
						SelectedTemplateName = cell.SelectedTemplate?.Name ?? ""
					});
				}
			}

			return result;
		}

		/// <summary>
		/// `p` must be non-null, but a null `Info` yields id 0 and empty strings. In that case
		/// `IsNullOrWhiteSpace` sees null, so `info.OriginalName` is never read. A blank original
		/// name falls back to the current Revit name.
		/// </summary>
		private static SelectablePhaseProfile ToPhaseProfile(SelectablePhase p)
		{
			PhaseInfo info = p.Info;

			return new SelectablePhaseProfile
			{
				Id = info?.Id ?? 0,
				RevitName = info?.Name ?? "",
				OriginalName = string.IsNullOrWhiteSpace(info?.OriginalName)
					? info?.Name ?? ""
					: info.OriginalName,

				IsSelected = p.IsSelected,
				PhaseCode = info?.PhaseCode ?? "",
				CustomName = ResolvePhaseCustomNameForSave(info),
				PhaseFilter = info?.PhaseFilter ?? ""
			};
		}
	}
}
