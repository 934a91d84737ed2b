/*
 * Lists scope boxes, title block types and view title types from a linked document as CopyItemRow
 * entries, and copies selected or found elements from that link into the host. Every copy goes
 * through CopyElementsFromLink, which checks the link, opens one named transaction, copies with
 * ElementTransformUtils.CopyElements and returns the count of new element ids. Scope boxes and
 * matchlines use the link instance's total transform so they land where they appear in the host.
 * Title block and view title types use the identity transform.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.Services
{
    public class CopyItemsService
    {
        /// <summary>
        /// Scope boxes are instances; rows start unselected and are sorted by name for display.
        /// </summary>
        public static List<CopyItemRow> GetScopeBoxes(Document linkedDoc)
        {
            return new FilteredElementCollector(linkedDoc)
                .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                .WhereElementIsNotElementType()
                .ToList()
                .Select(e => new CopyItemRow
                {
                    IsSelected = false,
                    Name = e.Name,
                    ElementId = e.Id,
                    CategoryName = "Scope Boxes"
                })
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Title blocks are listed as types, one row per FamilySymbol, sorted by family name and
        /// then type name.
        /// </summary>
        public static List<CopyItemRow> GetTitleBlocks(Document linkedDoc)
        {
            return new FilteredElementCollector(linkedDoc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .ToList()
                .Select(e => new CopyItemRow
                {
                    IsSelected = false,
                    FamilyName = e.FamilyName,
                    TypeName = e.Name,
                    ElementId = e.Id,
                    CategoryName = "Title Blocks"
                })
                .OrderBy(x => x.FamilyName)
                .ThenBy(x => x.TypeName)
                .ToList();
        }

        /// <summary>
        /// Same as GetTitleBlocks, but for the viewport label category.
        /// </summary>
        public static List<CopyItemRow> GetViewTitles(Document linkedDoc)
        {
            return new FilteredElementCollector(linkedDoc)
                .OfCategory(BuiltInCategory.OST_ViewportLabel)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .ToList()
                .Select(e => new CopyItemRow
                {
                    IsSelected = false,
                    FamilyName = e.FamilyName,
                    TypeName = e.Name,
                    ElementId = e.Id,
                    CategoryName = "View Titles"
                })
                .OrderBy(x => x.FamilyName)
                .ThenBy(x => x.TypeName)
                .ToList();
        }

        public static int CopyScopeBoxes(
            Document doc,
            RevitLinkInstance linkInstance,
            List<ElementId> elementIds)
        {
            // An empty or null selection returns 0 before any link check.
            if (elementIds == null || elementIds.Count == 0) return 0;
            // The link is checked here because GetTotalTransform is called on the instance before
            // CopyElementsFromLink can validate it.
            RequireLinkedDocument(linkInstance);
            return CopyElementsFromLink(
                doc,
                linkInstance,
                elementIds,
                "Copy Scope Boxes",
                linkInstance.GetTotalTransform());
        }

        /// <summary>
        /// Copies every matchline in the link rather than a selection, and returns 0 without
        /// opening a transaction when none are found.
        /// </summary>
        public static int CopyMatchlines(Document doc, RevitLinkInstance linkInstance)
        {
            Document linkedDoc = RequireLinkedDocument(linkInstance);
            var matchlines = new FilteredElementCollector(linkedDoc)
                .OfCategory(BuiltInCategory.OST_Matchline)
                .WhereElementIsNotElementType()
                .ToList();

            if (!matchlines.Any())
            {
                // Fallback when the category query finds nothing: scans all instances for a
                // category whose name contains "Matchline", ignoring case.
                matchlines = new FilteredElementCollector(linkedDoc)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category != null &&
                                e.Category.Name.IndexOf("Matchline", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
            }

            if (!matchlines.Any()) return 0;

            List<ElementId> ids = matchlines.Select(m => m.Id).ToList();
            return CopyElementsFromLink(
                doc,
                linkInstance,
                ids,
                "Copy Matchlines",
                linkInstance.GetTotalTransform());
        }

        public static int CopyTitleBlocks(
            Document doc,
            RevitLinkInstance linkInstance,
            List<ElementId> elementIds)
        {
            // Types have no placement, so the identity transform is used instead of the link's.
            return CopyElementsFromLink(
                doc,
                linkInstance,
                elementIds,
                "Copy Title Blocks",
                Transform.Identity);
        }

        public static int CopyViewTitles(
            Document doc,
            RevitLinkInstance linkInstance,
            List<ElementId> elementIds)
        {
            return CopyElementsFromLink(
                doc,
                linkInstance,
                elementIds,
                "Copy View Titles",
                Transform.Identity);
        }

        private static Document RequireLinkedDocument(RevitLinkInstance linkInstance)
        {
            if (linkInstance == null)
                throw new System.InvalidOperationException("No linked model is selected.");
            Document linkedDoc = linkInstance.GetLinkDocument();
            if (linkedDoc == null)
                throw new System.InvalidOperationException("The selected link is not loaded.");
            return linkedDoc;
        }

        private static int CopyElementsFromLink(
            Document doc,
            RevitLinkInstance linkInstance,
            List<ElementId> elementIds,
            string transactionName,
            Transform transform)
        {
            // Checks run in order: an empty selection returns 0, a null doc throws
            // ArgumentNullException, then a missing or unloaded link throws
            // InvalidOperationException.
            if (elementIds == null || elementIds.Count == 0) return 0;
            if (doc == null) throw new System.ArgumentNullException(nameof(doc));

            Document linkedDoc = RequireLinkedDocument(linkInstance);
            if (transform == null)
                throw new System.InvalidOperationException("Copy transform is not available.");

            int copied = 0;
            using (Transaction tx = new Transaction(doc, transactionName))
            {
                tx.Start();
                try
                {
                    CopyPasteOptions copyPasteOptions = new CopyPasteOptions();
                    // Name clashes between copied types and types already in the host are passed
                    // to DuplicateTypeNamesHandler.
                    copyPasteOptions.SetDuplicateTypeNamesHandler(new DuplicateTypeNamesHandler());
                    ICollection<ElementId> copiedIds = ElementTransformUtils.CopyElements(
                        linkedDoc,
                        elementIds,
                        doc,
                        transform,
                        copyPasteOptions);
                    // Counts the ids Revit reports as created, which need not equal the number
                    // requested.
                    copied = copiedIds?.Count ?? 0;
                    tx.Commit();
                }
                catch
                {
                    // Rolls back if the transaction is still started and rethrows, so callers get
                    // the original exception and the host keeps no partial copy.
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    throw;
                }
            }

            return copied;
        }
    }
}
