/*
 * Checks a batch of preview items for planned Revit views and sheets against the document and
 * against each other, writing the results into each item's Status text and duplicate flags.
 * ValidatePreviewItems resets each item, checks view name, view type, level, sheet number,
 * templates and scope box, then hands the whole list to ValidateDuplicateSheetNumbers for
 * duplicates inside the batch. Every message goes through AppendStatus, so validating the same
 * list again does not stack repeated text. A separate handler answers Revit's duplicate type name
 * prompt by always keeping the destination's types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Services
{
    public class DuplicateDetectionService
    {
        /// <summary>
        /// Changes the items in place and returns nothing; if the list, document or data service is
        /// null, nothing is touched.
        /// </summary>
        public void ValidatePreviewItems(List<PreviewItem> items, Document doc, ProjectDataService dataService)
        {
            if (items == null || doc == null || dataService == null) return;

            var existingViewNames = dataService.GetExistingViewNames(doc);
            var existingSheetNumbers = dataService.GetExistingSheetNumbers(doc);

            // Holds one lookup per view type id, null included, so an id that does not resolve to
            // a ViewFamilyType is looked up only once.
            var viewTypeCache = new Dictionary<long, ViewFamily?>();
            // Case-insensitive, so after "Level 1 Plan" has been seen, a later "LEVEL 1 PLAN"
            // counts as a duplicate.
            var seenViewNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenSheetNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (PreviewItem item in items)
            {
                if (item == null) continue;

                // A leftover error, warning or Duplicate status is reset to Ready so they are
                // worked out again on every pass, unless it also says "Created". Any other
                // non-empty status is kept, and AppendStatus will not add the same message twice.
                if (!string.IsNullOrWhiteSpace(item.Status) &&
                    (StatusHasErrorOrWarning(item.Status) || item.Status.IndexOf("Duplicate", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    item.Status.IndexOf("Created", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    item.Status = "Ready";
                }
                else if (string.IsNullOrWhiteSpace(item.Status) || item.Status == "Ready")
                {
                    item.Status = "Ready";
                }
                // The flags are cleared on every pass so a name fixed since the last pass no
                // longer shows as duplicate.
                item.IsDuplicateViewName = false;
                item.IsDuplicateSheetNumber = false;

                // Without a rule an item only gets the reset above and no checks.
                if (item.Rule == null) continue;

                if (item.Rule.CreateView && !item.IsGeneralSheet)
                {
                    if (string.IsNullOrWhiteSpace(item.ViewName))
                    {
                        item.Status = AppendStatus(item.Status, "Error: Empty View Name");
                    }

                    // An id of zero or below counts as no view type.
                    if (item.Rule.RevitViewType == null || item.Rule.RevitViewType.Id <= 0)
                    {
                        item.Status = AppendStatus(item.Status, "Error: Invalid or Missing View Type");
                    }
                    else
                    {
                        long typeId = item.Rule.RevitViewType.Id;
                        if (!viewTypeCache.TryGetValue(typeId, out ViewFamily? viewFamily))
                        {
                            // An element that is missing or not a ViewFamilyType gives a null
                            // family and leads to the error below.
                            Element? viewTypeElement = doc.GetElement(Compatibility.ToElementId(typeId));
                            viewFamily = (viewTypeElement as ViewFamilyType)?.ViewFamily;
                            viewTypeCache[typeId] = viewFamily;
                        }

                        if (viewFamily == null)
                        {
                            item.Status = AppendStatus(item.Status, "Error: Invalid or Missing View Type");
                        }
                        else
                        {
                            // Only these plan families need a level; other families pass with no
                            // level.
                            bool requiresLevel = viewFamily.Value == ViewFamily.FloorPlan ||
                                                 viewFamily.Value == ViewFamily.CeilingPlan ||
                                                 viewFamily.Value == ViewFamily.StructuralPlan ||
                                                 viewFamily.Value == ViewFamily.AreaPlan;

                            // The id comes from Level, else LevelId, and is overridden by Level or
                            // Rule.TargetLevel when that has a positive id; with Level null,
                            // LevelId 0 and a TargetLevel of id 311, the id is 311 and no level
                            // message is added.
                            long effectiveLevelId = item.Level?.Id ?? item.LevelId;
                            var effectiveLevel = item.Level ?? item.Rule?.TargetLevel;
                            if (effectiveLevel != null && effectiveLevel.Id > 0)
                            {
                                effectiveLevelId = effectiveLevel.Id;
                            }

                            if (requiresLevel && effectiveLevelId <= 0)
                            {
                                // Project rules only get a warning here; other rules get an error.
                                if (item.IsProjectRule)
                                {
                                    item.Status = AppendStatus(item.Status, "Warning: Using project level fallback");
                                }
                                else
                                {
                                    item.Status = AppendStatus(item.Status, $"Error: Level required for {viewFamily}");
                                }
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(item.ViewName))
                    {
                        // The first use of a name in the batch is flagged only if the document
                        // already has it; later uses are always flagged.
                        if (existingViewNames.Contains(item.ViewName) || seenViewNames.Contains(item.ViewName))
                        {
                            item.IsDuplicateViewName = true;
                            item.Status = AppendStatus(item.Status, "Warning: Duplicate View Name (will rename)");
                        }
                    }
                    // Added after the check so an item never matches its own name.
                    if (!string.IsNullOrWhiteSpace(item.ViewName)) seenViewNames.Add(item.ViewName);
                }

                if (item.Rule.CreateSheet)
                {
                    // The continue skips the template and scope box checks for this item.
                    if (string.IsNullOrWhiteSpace(item.SheetNumber))
                    {
                        item.Status = AppendStatus(item.Status, "Error: Empty Sheet Number");
                        continue;
                    }

                    // Only the document is checked here; repeats inside the batch are marked by
                    // ValidateDuplicateSheetNumbers.
                    if (existingSheetNumbers.Contains(item.SheetNumber))
                    {
                        item.IsDuplicateSheetNumber = true;
                        item.Status = AppendStatus(item.Status, "Warning: Sheet Number already exists in project");
                    }
                    seenSheetNumbers.Add(item.SheetNumber);
                }

                // Check for templates (Warning if none provided across all 5 templates)
                if (item.Status == "Ready" || !item.Status.Contains("Error"))
                {
                    if (item.Rule.CreateView && !item.IsGeneralSheet)
                    {
                        // A single positive id or set object among the five template slots, or a
                        // rule template, is enough to skip the warning.
                        bool hasTemplates = item.FirstTemplateId > 0 || item.Template2Id > 0 || item.Template3Id > 0 ||
                                            item.SecondTemplateId > 0 || item.FinalTemplateId > 0 ||
                                            item.FirstTemplate != null || item.Template2 != null || item.Template3 != null ||
                                            item.SecondTemplate != null || item.FinalTemplate != null ||
                                            item.Rule?.ViewTemplate != null;

                        if (!hasTemplates)
                        {
                            item.Status = AppendStatus(item.Status, "Warning: No Template");
                        }
                    }

                    // The mode is compared by exact text, so only "Independent View" in this form
                    // skips the scope box warning.
                    if (item.Rule.CreateView && item.Rule.ScopeBox == null && !item.IsGeneralSheet && item.Rule.ScopeBoxMode != "Independent View")
                    {
                        item.Status = AppendStatus(item.Status, "Warning: No Scope Box");
                    }
                }
            }

            // Runs after the loop so it sees the statuses the loop has just written.
            ValidateDuplicateSheetNumbers(items);
        }

        /// <summary>
        /// Marks items that share a sheet number inside the batch and gives them all one sheet
        /// name.
        /// </summary>
        private void ValidateDuplicateSheetNumbers(List<PreviewItem> items)
        {
            // Numbers are trimmed and case is ignored, so "A101" and " a101" fall in one group.
            var groups = items
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.SheetNumber))
                .GroupBy(i => i.SheetNumber.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups)
            {
                var list = group.ToList();
                if (list.Count <= 1)
                {
                    continue;
                }

                // The name kept is the first non-blank trimmed name in list order.
                string canonicalName = list.Select(i => (i.SheetName ?? "").Trim())
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";

                // "Plan" and "PLAN" are not a mismatch; "Plan" and "Sections" are.
                bool hasSheetNameMismatch = list.Select(i => (i.SheetName ?? "").Trim())
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() > 1;

                foreach (var itemToMark in list)
                {
                    // Items with an error keep their status but still get the shared name below.
                    if (StatusHasError(itemToMark.Status))
                    {
                        continue;
                    }

                    itemToMark.Status = hasSheetNameMismatch
                        ? AppendStatus(itemToMark.Status, "Duplicate: Using first Sheet Name")
                        : AppendStatus(itemToMark.Status, "Duplicate");
                }

                // If every name in the group is blank, the names are left as they are.
                if (!string.IsNullOrWhiteSpace(canonicalName))
                {
                    foreach (var itemToMark in list)
                    {
                        itemToMark.SheetName = canonicalName;
                    }
                }
            }
        }

        private bool StatusHasError(string? status)
        {
            if (string.IsNullOrWhiteSpace(status)) return false;
            return status.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool StatusHasErrorOrWarning(string? status)
        {
            if (string.IsNullOrWhiteSpace(status)) return false;
            return status.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   status.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Blank, "Ready" or a plain "Duplicate" is replaced by the message; any other text gets "
        /// | " and the message added, unless that part is already there.
        /// </summary>
        private string AppendStatus(string current, string message)
        {
            if (string.IsNullOrWhiteSpace(current) || current.Equals("Ready", StringComparison.OrdinalIgnoreCase) || current.Equals("Duplicate", StringComparison.OrdinalIgnoreCase)) return message;
            // The match ignores case and compares whole " | " parts, so repeated passes do not
            // stack the same text, and a message inside a longer one still counts as new.
            if (current.Split(new[] { " | " }, StringSplitOptions.None).Any(p => p.Equals(message, StringComparison.OrdinalIgnoreCase))) return current;
            return current + " | " + message;
        }
    }

    /// <summary>
    /// Always picks UseDestinationTypes, so when copied types clash by name, the types already in
    /// the destination document are kept.
    /// </summary>
    public class DuplicateTypeNamesHandler : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
