/*
 * Places a sheet's content from one preview item: the main view, then the selected drafting views,
 * legends and schedules, then up to two corner items, each at a fixed offset from the sheet centre
 * or its top-right corner. Views become viewports and schedules become schedule instances. Detail
 * groups are not placed here but queued in the returned PlacementResult, and
 * FlushPendingDetailGroups must run afterwards with the UI document so each sheet can be made
 * active. The placement methods create elements without starting a transaction, so the caller must
 * hold one open, while the flush step opens its own per group. Most failures are collected as
 * warnings rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    public class ViewPlacementService
    {
        /// <summary>
        /// Maps viewport type names to ids, case-insensitively. It is null until first filled and
        /// is not refreshed afterwards, so viewport types created later through this instance are
        /// not found.
        /// </summary>
        private Dictionary<string, ElementId> _viewportTypeIds;

        /// <summary>
        /// Fills the viewport type cache ahead of placement, so the first styled viewport does not
        /// pay for the collector scan.
        /// </summary>
        public void WarmCaches(Document doc)
        {
            EnsureViewportTypes(doc);
        }

        private void EnsureViewportTypes(Document doc)
        {
            // A null document leaves the cache null, so a later call that passes a document can
            // still fill it.
            if (_viewportTypeIds != null || doc == null) return;
            _viewportTypeIds = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
            {
                // Only element types whose family name is exactly "Viewport" are kept. On
                // duplicate names the first id collected wins.
                if (t == null || t.FamilyName != "Viewport" || string.IsNullOrWhiteSpace(t.Name)) continue;
                if (!_viewportTypeIds.ContainsKey(t.Name)) _viewportTypeIds[t.Name] = t.Id;
            }
        }

        public PlacementResult PlaceViewOnSheet(Document doc, View mainView, ViewSheet sheet, PreviewItem item, UIDocument uidoc = null)
        {
            PlacementResult result = new PlacementResult();
            if (sheet == null || !sheet.IsValidObject)
            {
                result.AddError("Invalid sheet object.");
                return result;
            }

            BoundingBoxUV outline;
            try
            {
                outline = sheet.Outline;
            }
            catch (Exception ex)
            {
                // If the outline cannot be read, the method regenerates once and retries. A second
                // failure falls back to a 1 by 1 box at the origin, so placement still proceeds
                // with a warning.
                try { doc.Regenerate(); outline = sheet.Outline; }
                catch { result.AddWarning("Could not read sheet outline: " + ex.Message); outline = new BoundingBoxUV(0, 0, 1, 1); }
            }

            double sheetCenterX = (outline.Max.U + outline.Min.U) / 2;
            double sheetCenterY = (outline.Max.V + outline.Min.V) / 2;
            // When both spans are under 1e-9, the outline is degenerate and the centre falls back
            // to (0.5, 0.5).
            if (Math.Abs(outline.Max.U - outline.Min.U) < 0.000000001 &&
                Math.Abs(outline.Max.V - outline.Min.V) < 0.000000001)
            {
                sheetCenterX = 0.5;
                sheetCenterY = 0.5;
            }

            int viewportCount = 0;
            try { viewportCount = sheet.GetAllViewports()?.Count ?? 0; } catch { viewportCount = 0; }
            // Each viewport already on the sheet pushes the main view 0.75 lower. For example, a
            // sheet holding 2 viewports with centre (1.4, 1.0) places the main view at (1.4,
            // -0.5).
            double yOffset = viewportCount * 0.75;
            XYZ placementPoint = new XYZ(sheetCenterX, sheetCenterY - yOffset, 0);

            // Main floor plan view — normally centred.
            if (mainView != null && mainView.IsValidObject && item.ShouldCreateView)
                PlaceViewInternal(doc, sheet, mainView.Id, placementPoint, item, result, "Main view");

            // Drafting/detail views — stack along the left edge of the sheet.
            if (item.ShouldPlaceDraftingView)
            {
                // Only entries that are selected and have a positive Id are placed. A missing Rule
                // or list yields an empty list, so nothing is placed.
                var selected = item.Rule?.DraftingViews
                    ?.Where(x => x.IsSelected && x.Info != null && x.Info.Id > 0)
                    .Select(x => x.Info)
                    .ToList() ?? new List<RevitViewInfo>();

                // Drafting items sit 1.0 left of centre, starting at centre height and stepping
                // 0.5 down each; three items land at centreY, centreY-0.5 and centreY-1.0.
                double xDraft = sheetCenterX - 1.0;
                double yOffsetDraft = 0;
                foreach (var draftInfo in selected)
                {
                    PlaceSelectableOnSheet(doc, sheet, draftInfo, xDraft, sheetCenterY - yOffsetDraft, item, result, "Drafting");
                    yOffsetDraft += 0.5;
                }
            }

            // Legends — stack along the right edge of the sheet.
            if (item.ShouldPlaceLegend)
            {
                var selected = item.Rule?.Legends
                    ?.Where(x => x.IsSelected && x.Info != null && x.Info.Id > 0)
                    .Select(x => x.Info)
                    .ToList() ?? new List<RevitViewInfo>();

                // Legends mirror the drafting column at 1.0 right of centre, with the same 0.5
                // step.
                double xLegend = sheetCenterX + 1.0;
                double yOffsetLegend = 0;
                foreach (var legendInfo in selected)
                {
                    PlaceSelectableOnSheet(doc, sheet, legendInfo, xLegend, sheetCenterY - yOffsetLegend, item, result, "Legend");
                    yOffsetLegend += 0.5;
                }
            }

            // Schedules — column starting above the main view.
            if (item.ShouldPlaceSchedule)
            {
                var selected = item.Rule?.Schedules
                    ?.Where(x => x.IsSelected && x.Info != null && x.Info.Id > 0)
                    .Select(x => x.Info)
                    .ToList() ?? new List<RevitViewInfo>();

                double yOffsetSched = 0;
                foreach (var schedInfo in selected)
                {
                    // Schedules run down the centre line from 1.0 above centre, so the third
                    // schedule lands exactly at centre height.
                    PlaceSelectableOnSheet(doc, sheet, schedInfo, sheetCenterX, sheetCenterY + 1.0 - yOffsetSched, item, result, "Schedule");
                    yOffsetSched += 0.5;
                }
            }

            // Top-right corner placements (vertical rule stack from top-right corner).
            double cornerX = outline.Max.U - 0.5;
            // The corner column starts 0.5 in from the outline's top-right. If Place View 1 is
            // placed, Place View 2 goes 0.5 below it; otherwise Place View 2 takes the corner spot
            // itself.
            double cornerY = outline.Max.V - 0.5;

            // An item-level choice overrides the rule's, but the matching ShouldPlace flag must
            // still be set for anything to be placed.
            var pv1 = item.PlaceView1 ?? item.Rule?.PlaceView1;
            if (item.ShouldPlaceView1 && pv1 != null && pv1.Id > 0)
            {
                PlaceElementInternal(doc, sheet, pv1, cornerX, cornerY, result, "Place View 1");
                cornerY -= 0.5;
            }

            var pv2 = item.PlaceView2 ?? item.Rule?.PlaceView2;
            if (item.ShouldPlaceView2 && pv2 != null && pv2.Id > 0)
            {
                PlaceElementInternal(doc, sheet, pv2, cornerX, cornerY, result, "Place View 2");
            }

            return result;
        }

        /// <summary>
        /// Groups attached to sheets must be placed on that sheet while it is the active
        /// view. We activate the sheet for a moment, then restore whatever was active
        /// before, so the designer's document state isn't disturbed.
        /// </summary>
        public PlacementResult FlushPendingDetailGroups(Document doc, UIDocument uidoc, IEnumerable<PendingDetailGroupPlacement> pending)
        {
            PlacementResult result = new PlacementResult();
            // Entries with a non-positive group type id are dropped before any view change, so an
            // empty list returns without reading or touching the active view.
            var list = pending?.Where(p => p != null && p.GroupTypeId > 0).ToList() ?? new List<PendingDetailGroupPlacement>();
            if (list.Count == 0) return result;

            HashSet<string> placedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            View restoreView = null;
            try
            {
                if (uidoc != null)
                {
                    try { restoreView = uidoc.ActiveView; } catch { }
                }

                foreach (var p in list)
                {
                    // The key combines sheet id, group type and position rounded to 3 decimals.
                    // Two queued entries for the same group on the same sheet at U 1.2341 and
                    // 1.2344 therefore place only once.
                    string key = $"{Compatibility.GetIdValue(p.SheetId)}|{p.GroupTypeId}|{Math.Round(p.U, 3)}|{Math.Round(p.V, 3)}";
                    if (!placedKeys.Add(key)) continue;

                    ViewSheet sheet = doc.GetElement(p.SheetId) as ViewSheet;
                    if (sheet == null || !sheet.IsValidObject)
                    {
                        result.AddWarning(p.Label + ": sheet no longer valid.");
                        continue;
                    }

                    ElementId groupTypeEid = Compatibility.ToElementId(p.GroupTypeId);
                    GroupType groupType = doc.GetElement(groupTypeEid) as GroupType;
                    if (groupType == null)
                    {
                        result.AddWarning($"{p.Label} '{p.GroupName}': GroupType not found (id={p.GroupTypeId}).");
                        continue;
                    }

                    // Groups hosted on a sheet are ONLY placeable when that sheet is the active view.
                    if (uidoc != null)
                    {
                        try
                        {
                            // The method switches only when the sheet is not already active, so
                            // consecutive groups on one sheet need a single switch. A failed
                            // switch skips only this entry.
                            if (uidoc.ActiveView == null || uidoc.ActiveView.Id != sheet.Id)
                                uidoc.ActiveView = sheet;
                        }
                        catch (Exception actEx)
                        {
                            result.AddWarning($"{p.Label} '{p.GroupName}': cannot activate sheet — {actEx.Message}");
                            continue;
                        }
                    }

                    // Each group gets its own transaction, so a failure rolls back only that
                    // placement and the other groups still commit.
                    using (Transaction t = new Transaction(doc, "Place detail group: " + p.GroupName))
                    {
                        t.Start();
                        try
                        {
                            XYZ pt = new XYZ(p.U, p.V, 0);
                            Group newGroup = doc.Create.PlaceGroup(pt, groupType);
                            if (newGroup != null && newGroup.IsValidObject)
                            {
                                // This owner check catches a group that did not land on the sheet,
                                // for example when uidoc was null and the sheet was never
                                // activated; the placement is rolled back and a warning is
                                // recorded.
                                if (newGroup.OwnerViewId != sheet.Id)
                                {
                                    t.RollBack();
                                    result.AddWarning(p.Label + " '" + p.GroupName + "': placed in wrong view (not the sheet). " +
                                                      "Detail groups require the sheet as the active view.");
                                    continue;
                                }
                                t.Commit();
                                result.DetailGroupsPlaced++;
                                // Each placed group counts toward both DetailGroupsPlaced and
                                // ViewportsPlaced.
                                result.ViewportsPlaced++;
                            }
                            else
                            {
                                t.RollBack();
                                result.AddWarning(p.Label + " '" + p.GroupName + "': PlaceGroup returned null.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the exception came from Commit, the transaction may no longer be
                            // Started, so rollback runs only while it still is.
                            if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                            result.AddWarning($"{p.Label} '{p.GroupName}' placement failed: {ex.Message}");
                        }
                    }
                }
            }
            finally
            {
                // Restore the view that was active before this process started.
                if (uidoc != null && restoreView != null && restoreView.IsValidObject)
                {
                    // Any error while restoring is swallowed, so the placement tallies are still
                    // returned.
                    try { uidoc.ActiveView = restoreView; } catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses the path by what the document element actually is, falling back to the info's
        /// group flag. Groups are queued, schedules become schedule instances, and anything else
        /// goes through PlaceViewInternal, which also applies viewport styling.
        /// </summary>
        private void PlaceSelectableOnSheet(Document doc, ViewSheet sheet, RevitViewInfo info, double x, double y, PreviewItem item, PlacementResult result, string label)
        {
            if (info == null || info.Id <= 0) return;

            ElementId eid = Compatibility.ToElementId(info.Id);
            Element element = doc.GetElement(eid);
            if (element == null)
            {
                result.AddWarning(label + " '" + info.Name + "' not found in the document.");
                return;
            }

            // Detail groups aren't viewports — they're queued for placement via Create.PlaceGroup.
            if (element is GroupType || info.IsDetailGroup)
            {
                // When the info is flagged as a group but the element is not a GroupType, the info
                // id is queued; otherwise the element's own id is taken.
                long groupTypeIdVal = info.Id;
                if (element is GroupType)
                    groupTypeIdVal = Compatibility.GetIdValue(element.Id);
                QueueDetailGroup(sheet, groupTypeIdVal, info.Name, x, y, result, label + " group");
            }
            else if (element is ViewSchedule)
            {
                try
                {
                    // Schedule instances are created without a CanAdd check, so any API rejection
                    // surfaces as a warning.
                    ScheduleSheetInstance.Create(doc, sheet.Id, eid, new XYZ(x, y, 0));
                    result.SchedulesPlaced++;
                }
                catch (Exception ex)
                {
                    result.AddWarning("Schedule '" + info.Name + "' placement failed: " + ex.Message);
                }
            }
            else
            {
                PlaceViewInternal(doc, sheet, eid, new XYZ(x, y, 0), item, result, label + " '" + info.Name + "'");
            }
        }

        /// <summary>
        /// Detail groups are not viewports: they are queued for placement on the sheet with
        /// Create.PlaceGroup. Such entries carry the type "Detail Group" or a "[Group]" name prefix.
        /// </summary>
        private void PlaceElementInternal(Document doc, ViewSheet sheet, PlacedElementInfo element, double x, double y, PlacementResult result, string label)
        {
            try
            {
                // Unlike PlaceSelectableOnSheet, this chooses the path from the entry's Type text
                // and name prefix, not from the document element. The whole body is wrapped so any
                // API exception becomes a warning, and no viewport styling is applied.
                ElementId eid = Compatibility.ToElementId(element.Id);
                string name = element.Name ?? "";
                // Groups are hosted ON the sheet (Group OwnerViewId == sheet) — Viewport.Create fails on them.
                if (string.Equals(element.Type, "Detail Group", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("[Group]", StringComparison.OrdinalIgnoreCase))
                {
                    QueueDetailGroup(sheet, element.Id, element.Name, x, y, result, label);
                }
                else if (string.Equals(element.Type, "Schedule", StringComparison.OrdinalIgnoreCase))
                {
                    ScheduleSheetInstance.Create(doc, sheet.Id, eid, new XYZ(x, y, 0));
                    result.SchedulesPlaced++;
                }
                else if (Viewport.CanAddViewToSheet(doc, sheet.Id, eid))
                {
                    Viewport.Create(doc, sheet.Id, eid, new XYZ(x, y, 0));
                    result.ViewportsPlaced++;
                }
                else
                {
                    result.AddWarning(label + " (" + element.Name + ") already on another sheet or invalid.");
                }
            }
            catch (Exception ex)
            {
                result.AddWarning($"{label} ({element.Name}) placement failed: {ex.Message}");
            }
        }

        private static void QueueDetailGroup(ViewSheet sheet, long groupTypeId, string name, double u, double v, PlacementResult result, string label)
        {
            // Stores the sheet, group type and the u and v position as given in sheet coordinates,
            // for FlushPendingDetailGroups to place later; a null name becomes empty.
            result.PendingDetailGroups.Add(new PendingDetailGroupPlacement
            {
                SheetId = sheet.Id,
                GroupTypeId = groupTypeId,
                GroupName = name ?? "",
                U = u,
                V = v,
                Label = label
            });
        }

        private void PlaceViewInternal(Document doc, ViewSheet sheet, ElementId viewId, XYZ point, PreviewItem item, PlacementResult result, string label)
        {
            try
            {
                // A null or invalid id returns silently, with no warning recorded.
                if (viewId == null || viewId == ElementId.InvalidElementId) return;
                if (Viewport.CanAddViewToSheet(doc, sheet.Id, viewId))
                {
                    Viewport vport = Viewport.Create(doc, sheet.Id, viewId, point);
                    // Styling runs only on viewports created here. The main view and views from
                    // PlaceSelectableOnSheet get the title type, but corner placements do not.
                    ApplyViewportStyle(doc, vport, item);
                    result.ViewportsPlaced++;
                }
                else
                {
                    // CanAddViewToSheet reports false for views that are already placed on
                    // another sheet or that don't qualify as a viewport. Record it.
                    result.AddWarning(label + " already on another sheet or invalid for this sheet.");
                }
            }
            catch (Exception ex)
            {
                result.AddWarning(label + " placement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the viewport type by the item's ViewTitleName, falling back to the scope box's
        /// ViewTitle. A blank name, or a name with no matching type, leaves the viewport's default
        /// type. The lookup ignores case, so "title w line" matches "Title w Line".
        /// </summary>
        private void ApplyViewportStyle(Document doc, Viewport viewport, PreviewItem item)
        {
            if (viewport == null || !viewport.IsValidObject) return;

            string typeName = item.ViewTitleName;
            if (string.IsNullOrWhiteSpace(typeName)) typeName = item.ScopeBox?.ViewTitle;
            if (string.IsNullOrWhiteSpace(typeName)) return;

            EnsureViewportTypes(doc);
            if (_viewportTypeIds != null && _viewportTypeIds.TryGetValue(typeName, out ElementId typeId) &&
                typeId != null && typeId != ElementId.InvalidElementId)
            {
                viewport.ChangeTypeId(typeId);
            }
        }
    }
}
