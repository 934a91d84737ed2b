/*
 * Creates Revit sheets from preview items. It resolves a title block, sanitizes the number and
 * name, and handles duplicate numbers by skipping or renumbering. Instance state is shared across
 * calls: a cache of sheet numbers loaded once, a cached fallback title block id, and the ids of
 * title blocks already activated. WarmCaches is meant to run once outside a transaction, and
 * CreateSheet then runs per item inside the caller's transaction. Every number assigned goes into
 * both the cache and the caller's createdInRun set, so later items and GetNextAvailableNumber see
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    public class SheetCreationService
    {
        /// <summary>
        /// Null until the first call that needs it. It then holds the project's numbers plus every
        /// number this instance assigns.
        /// </summary>
        private HashSet<string> _existingSheetNumbersCache;
        /// <summary>
        /// Lets doc.Regenerate run at most once per title block symbol this instance activates.
        /// </summary>
        private readonly HashSet<long> _activatedTitleBlockIds = new HashSet<long>();
        /// <summary>
        /// The first title block found when no valid one is selected. It is reused for all later
        /// items without being searched for again.
        /// </summary>
        private ElementId _fallbackTitleBlockId;

        /// <summary>
        /// Pre-warm expensive caches before a batch of sheet creations.
        /// Caller MUST not be in a transaction when invoking this.
        /// </summary>
        public void WarmCaches(Document doc)
        {
            if (doc == null) return;
            if (_existingSheetNumbersCache == null)
            {
                _existingSheetNumbersCache = new ProjectDataService().GetExistingSheetNumbers(doc);
            }
            // Resolve fallback TitleBlock id once (read-only, safe outside transaction).
            ResolveTitleBlockId(doc, null);
        }

        /// <summary>
        /// Reports whether any title block type is loaded. Any exception from the collector is
        /// reported as false.
        /// </summary>
        public static bool HasAnyTitleBlockFamily(Document doc)
        {
            if (doc == null) return false;
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .Cast<FamilySymbol>()
                    .Any();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Create a sheet from a preview classification + standard rule.
        /// Caller MUST have an open <see cref="Transaction"/> on <paramref name="doc"/> before calling this method.
        /// </summary>
        public ViewSheet CreateSheet(Document doc, PreviewItem item, DuplicateResolutionMode resolutionMode, HashSet<string> createdInRun, HashSet<string> reservedPreviewNumbers = null)
        {
            // A missing rule or a rule that creates no sheet returns null without touching the
            // status.
            if (item.Rule == null || !item.Rule.CreateSheet) return null;

            TitleBlockInfo titleBlockInfo = item.TitleBlock;
            if (titleBlockInfo == null && item.Rule != null)
            {
                titleBlockInfo = item.Rule.TitleBlock;
            }

            // Title block priority: the item's own, then the rule's, then the cached or
            // first-found fallback.
            ElementId titleBlockId = ResolveTitleBlockId(doc, titleBlockInfo);
            if (titleBlockId == null || titleBlockId == ElementId.InvalidElementId)
            {
                item.Status = AppendStatus(item.Status, "Error: Please Load Title Block");
                return null;
            }

            item.SheetNumber = RevitNameUtils.SanitizeName(item.SheetNumber);
            item.SheetName = RevitNameUtils.SanitizeName(item.SheetName);

            if (string.IsNullOrEmpty(item.SheetNumber))
            {
                item.Status = AppendStatus(item.Status, "Error: Empty Sheet Number");
                return null;
            }

            if (_existingSheetNumbersCache == null)
            {
                _existingSheetNumbersCache = new ProjectDataService().GetExistingSheetNumbers(doc);
            }

            bool gotDuplicate = _existingSheetNumbersCache.Contains(item.SheetNumber)
                || createdInRun.Contains(item.SheetNumber);

            if (gotDuplicate)
            {
                if (resolutionMode == DuplicateResolutionMode.Skip)
                {
                    item.Status = "Skipped (Duplicate Sheet Number)";
                    return null;
                }
                // Modes other than Skip and GetNextAvailableNumber keep the taken number.
                // Assigning it below then throws, and the sheet keeps the number Revit gave it.
                if (resolutionMode == DuplicateResolutionMode.GetNextAvailableNumber)
                {
                    item.SheetNumber = GetNextAvailableNumber(doc, item.SheetNumber, createdInRun, reservedPreviewNumbers);
                }
            }

            FamilySymbol titleBlockSymbol = doc.GetElement(titleBlockId) as FamilySymbol;
            // An inactive symbol must be activated before a sheet can use it. If activation fails,
            // the error is appended to the status, but creation is still attempted.
            if (titleBlockSymbol != null && !titleBlockSymbol.IsActive)
            {
                try
                {
                    titleBlockSymbol.Activate();
                    long titleBlockIdValue = Compatibility.GetIdValue(titleBlockSymbol.Id);
                    if (_activatedTitleBlockIds.Add(titleBlockIdValue))
                    {
                        doc.Regenerate();
                    }
                }
                catch (Exception ex)
                {
                    item.Status += " | TitleBlock Activation Error: " + ex.Message;
                }
            }

            ViewSheet newSheet = null;
            try
            {
                newSheet = ViewSheet.Create(doc, titleBlockId);
            }
            catch (Exception ex)
            {
                // A creation failure replaces the whole status rather than appending to it.
                item.Status = "Error: Sheet creation failed - " + ex.Message;
                return null;
            }

            if (newSheet != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(item.SheetNumber))
                    {
                        newSheet.SheetNumber = item.SheetNumber;
                    }
                    // The sheet's actual number is remembered, not item.SheetNumber. The catch
                    // does the same, so Revit's default number is also reserved against later
                    // items.
                    RememberSheetNumber(newSheet.SheetNumber, createdInRun);
                }
                catch (Exception exSheetNum)
                {
                    item.Status += " | Number Error: " + exSheetNum.Message;
                    RememberSheetNumber(newSheet.SheetNumber, createdInRun);
                }

                try
                {
                    if (!string.IsNullOrEmpty(item.SheetName))
                    {
                        newSheet.Name = item.SheetName;
                    }
                }
                catch (Exception exSheetName)
                {
                    item.Status += " | Name Error: " + exSheetName.Message;
                }
            }

            return newSheet;
        }

        /// <summary>
        /// A selection is used only when its id is positive and resolves to a FamilySymbol in the
        /// title block category. Otherwise the cached fallback is returned, or else the first title
        /// block type found, which is then cached. If there is none, or the collector throws,
        /// InvalidElementId is returned.
        /// </summary>
        private ElementId ResolveTitleBlockId(Document doc, TitleBlockInfo selected)
        {
            if (selected != null && selected.Id > 0)
            {
                ElementId selectedId = Compatibility.ToElementId(selected.Id);
                FamilySymbol selectedSymbol = doc.GetElement(selectedId) as FamilySymbol;
                if (selectedSymbol != null && IsTitleBlockSymbol(selectedSymbol))
                {
                    return selectedId;
                }
            }

            if (_fallbackTitleBlockId != null && _fallbackTitleBlockId != ElementId.InvalidElementId)
            {
                return _fallbackTitleBlockId;
            }

            try
            {
                FamilySymbol fallback = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .Cast<FamilySymbol>()
                    .FirstOrDefault();
                if (fallback != null)
                {
                    _fallbackTitleBlockId = fallback.Id;
                    return fallback.Id;
                }
            }
            catch
            {
            }

            return ElementId.InvalidElementId;
        }

        private static bool IsTitleBlockSymbol(FamilySymbol symbol)
        {
            if (symbol?.Category == null) return false;
            long catValue = Compatibility.GetIdValue(symbol.Category.Id);
            return catValue == (long)BuiltInCategory.OST_TitleBlocks;
        }

        private void RememberSheetNumber(string number, HashSet<string> createdInRun)
        {
            if (string.IsNullOrEmpty(number)) return;
            createdInRun.Add(number);
            _existingSheetNumbersCache?.Add(number);
        }

        /// <summary>
        /// An empty or "Ready" status is replaced outright. A message already present, ignoring
        /// case, is not added twice. For example, "Ready" plus "Error: Empty Sheet Number" gives
        /// only the error, and adding that error again leaves the status unchanged.
        /// </summary>
        private static string AppendStatus(string current, string message)
        {
            if (string.IsNullOrWhiteSpace(current) || current == "Ready") return message;
            if (current.IndexOf(message, StringComparison.OrdinalIgnoreCase) >= 0) return current;
            return current + " | " + message;
        }

        /// <summary>
        /// Finds a free sheet number by raising a trailing digit run or, if there is none, by
        /// appending a counter. For example, with "A101" and "A102" taken, it tries "A102" and then
        /// returns "A103". Zero padding is kept, so "S-009" becomes "S-010". For "Cover" it yields
        /// "Cover-1", then "Cover-2", and so on. Each candidate is built from baseNumber, not from
        /// the previous candidate. After 1000 tries it stops and returns the last candidate, even
        /// if that one is taken.
        /// </summary>
        private string GetNextAvailableNumber(Document doc, string baseNumber, HashSet<string> createdInRun, HashSet<string> reservedPreviewNumbers)
        {
            HashSet<string> existingNumbers = _existingSheetNumbersCache ?? (_existingSheetNumbersCache = new ProjectDataService().GetExistingSheetNumbers(doc));

            // Numbers reserved by other preview rows count as taken, except one equal to
            // baseNumber, ignoring case, which is this item's own reservation.
            bool IsTaken(string candidate)
            {
                if (existingNumbers.Contains(candidate) || createdInRun.Contains(candidate)) return true;
                return reservedPreviewNumbers != null
                    && reservedPreviewNumbers.Contains(candidate)
                    && !string.Equals(candidate, baseNumber, StringComparison.OrdinalIgnoreCase);
            }

            if (string.IsNullOrEmpty(baseNumber)) baseNumber = "A";

            string result = baseNumber;
            int increment = 1;
            while (IsTaken(result))
            {
                Match match = Regex.Match(baseNumber, @"(\d+)$");
                if (match.Success)
                {
                    string numPart = match.Groups[1].Value;
                    // TryParse fails only when the digit run is too long for a long, and then the
                    // counter suffix is used instead.
                    if (long.TryParse(numPart, out long numValue))
                    {
                        string prefix = baseNumber.Substring(0, match.Groups[1].Index);
                        string newNumStr = (numValue + increment).ToString().PadLeft(numPart.Length, '0');
                        result = prefix + newNumStr;
                    }
                    else
                    {
                        result = $"{baseNumber}-{increment}";
                    }
                }
                else
                {
                    result = $"{baseNumber}-{increment}";
                }
                increment++;
                if (increment > 1000) break;
            }
            return result;
        }
    }
}
