/*
 * Creates Revit views from preview items in an open document and keeps per-instance caches of the
 * lookups it needs. CreateView and CreateParentView both go through CreateIndependentViewInternal.
 * That method settles the name, builds a 3D, plan, section or elevation view from the rule's view
 * family type, and then renames it and applies templates, scope box, phase, title on sheet and
 * scale in that order. CreateDependentView instead duplicates an existing parent as a dependent
 * and then runs the same steps. Most problems are written into the item's Status text instead of
 * stopping the run. The createdInRun set and the cached name set both grow with each created view,
 * so later items see names taken earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvinia.ProjectSetupTools.Models;
using Talvinia.ProjectSetupTools.Utilities;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Talvinia.ProjectSetupTools.Services
{
    /// <summary>
    /// The caches hold elements and ids from whichever document is passed first. They are keyed by
    /// element id value, so one instance matches one document.
    /// </summary>
    public class ViewCreationService
    {
        /// <summary>
        /// Only ids that resolve to a ViewFamilyType are stored, so a missing id is looked up again
        /// on every call.
        /// </summary>
        Dictionary<long, ViewFamilyType> _viewFamilyTypeCache = new Dictionary<long, ViewFamilyType>();
        /// <summary>
        /// Holds only elements that are templates. A non-template view found under an id is
        /// returned as null and is not cached.
        /// </summary>
        Dictionary<long, View> _templateViewCache = new Dictionary<long, View>();
        /// <summary>
        /// Null results are stored as well, so a failed or missing scope box is looked up only
        /// once.
        /// </summary>
        Dictionary<long, BoundingBoxXYZ> _scopeBoxBoundsCache = new Dictionary<long, BoundingBoxXYZ>();
        /// <summary>
        /// Null until first needed. It is filled by WarmCaches, CreateIndependentViewInternal or
        /// GetUniqueViewName, and then extended with every name this service assigns.
        /// </summary>
        HashSet<string> _existingViewNamesCache = null;
        /// <summary>
        /// Case-insensitive map from phase filter name to element. If two names differ only by
        /// case, the one enumerated later wins.
        /// </summary>
        Dictionary<string, PhaseFilter> _phaseFilterCache = null;
        /// <summary>
        /// Non-template plan views that can host elevation markers. Plans created by this service
        /// are appended so that later items in the same run can use them.
        /// </summary>
        List<ViewPlan> _hostPlansCache = null;
        /// <summary>
        /// Separates "not computed yet" from "computed, nothing found", so a null _modelExtents is
        /// not recomputed.
        /// </summary>
        bool _modelExtentsChecked = false;
        BoundingBoxXYZ _modelExtents = null;
        /// <summary>
        /// All levels sorted by ascending elevation. The first entry, the lowest level, is the
        /// fallback for plans that name no level.
        /// </summary>
        List<Level> _documentLevelsCache = null;

        /// <summary>
        /// Maps a group key to the id of the parent view made by CreateParentView. It uses the
        /// default case-sensitive comparer, unlike SplitViewGroups.
        /// </summary>
        public Dictionary<string, ElementId> ParentViewCache { get; set; } = new Dictionary<string, ElementId>();
        /// <summary>
        /// Filled by CreateDependentView. Each parent id lists the dependents created for it, in
        /// creation order.
        /// </summary>
        public Dictionary<ElementId, List<View>> DependentViewsByParent { get; set; } = new Dictionary<ElementId, List<View>>();
        public Dictionary<string, List<View>> SplitViewGroups { get; set; }
            = new Dictionary<string, List<View>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ignores blank keys and null views. Keys are case-insensitive, and the same view can be
        /// added twice and will then appear twice in the list.
        /// </summary>
        public void RegisterSplitGroupView(string groupKey, View view)
        {
            if (string.IsNullOrWhiteSpace(groupKey) || view == null) return;
            if (!SplitViewGroups.TryGetValue(groupKey, out var group))
            { group = new List<View>(); SplitViewGroups[groupKey] = group; }
            group.Add(view);
        }

        /// <summary>
        /// Preloads the name, phase filter and host plan caches, so the first creation call does
        /// not pay for the collectors. Caches that are already loaded are left as they are.
        /// </summary>
        public void WarmCaches(Document doc)
        {
            if (doc == null) return;
            if (_existingViewNamesCache == null)
                _existingViewNamesCache = new ProjectDataService().GetExistingViewNames(doc);
            EnsurePhaseFilters(doc);
            EnsureHostPlans(doc);
        }

        /// <summary>
        /// Returns null for non-positive ids and for elements that are not view family types.
        /// </summary>
        ViewFamilyType GetCachedViewFamilyType(Document doc, long id)
        {
            if (id <= 0) return null;
            if (_viewFamilyTypeCache.TryGetValue(id, out var cached)) return cached;
            var vft = doc.GetElement(Compatibility.ToElementId(id)) as ViewFamilyType;
            if (vft != null) _viewFamilyTypeCache[id] = vft;
            return vft;
        }

        View GetCachedTemplateView(Document doc, long templateId)
        {
            if (templateId <= 0) return null;
            if (_templateViewCache.TryGetValue(templateId, out var cached)) return cached;
            var elem = doc.GetElement(Compatibility.ToElementId(templateId)) as View;
            if (elem != null && elem.IsTemplate) { _templateViewCache[templateId] = elem; return elem; }
            return null;
        }

        /// <summary>
        /// Passing null to get_BoundingBox asks for the model-space box, so the result is in
        /// project coordinates. Exceptions are treated as a missing box.
        /// </summary>
        BoundingBoxXYZ GetCachedScopeBoxBounds(Document doc, long scopeBoxId)
        {
            if (scopeBoxId <= 0) return null;
            if (_scopeBoxBoundsCache.TryGetValue(scopeBoxId, out var cached)) return cached;
            BoundingBoxXYZ bb = null;
            try { bb = doc.GetElement(Compatibility.ToElementId(scopeBoxId))?.get_BoundingBox(null); } catch { }
            _scopeBoxBoundsCache[scopeBoxId] = bb;
            return bb;
        }

        /// <summary>
        /// Runs once. A filter added to the document later is not seen.
        /// </summary>
        void EnsurePhaseFilters(Document doc)
        {
            if (_phaseFilterCache != null) return;
            _phaseFilterCache = new Dictionary<string, PhaseFilter>(StringComparer.OrdinalIgnoreCase);
            foreach (var pf in new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>())
                if (!string.IsNullOrWhiteSpace(pf?.Name))
                    _phaseFilterCache[pf.Name] = pf;
        }

        /// <summary>
        /// Runs once and takes a snapshot. Only plans created through CreateIndependentViewInternal
        /// are added afterwards.
        /// </summary>
        void EnsureHostPlans(Document doc)
        {
            if (_hostPlansCache != null) return;
            _hostPlansCache = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate).ToList();
        }

        /// <summary>
        /// Returns null when there is no rule or the rule turns creation off. A "Dependent View"
        /// mode is rewritten on the item itself to "Independent View", so this path always builds a
        /// standalone view. Dependents come from CreateDependentView.
        /// </summary>
        public View CreateView(Document doc, PreviewItem item,
            DuplicateResolutionMode resolutionMode, HashSet<string> createdInRun)
        {
            if (item.Rule == null || !item.Rule.CreateView) return null;
            item.ScopeBoxMode = string.Equals(item.ScopeBoxMode, "Dependent View", StringComparison.OrdinalIgnoreCase)
                ? "Independent View" : item.ScopeBoxMode;
            return CreateIndependentViewInternal(doc, item, resolutionMode, createdInRun);
        }

        /// <summary>
        /// Shared builder for independent and parent views. It returns null with Status set on
        /// duplicate-skip, an unknown type, a missing level, an unsupported family or a creation
        /// error.
        /// </summary>
        View CreateIndependentViewInternal(Document doc, PreviewItem item,
            DuplicateResolutionMode resolutionMode, HashSet<string> createdInRun)
        {
            if (_existingViewNamesCache == null)
                _existingViewNamesCache = new ProjectDataService().GetExistingViewNames(doc);

            // An empty name skips the duplicate check. The check runs against both the document's
            // names and the names made in this run. In modes other than Skip and CreateWithSuffix
            // the code continues, and the final rename below still picks a free name.
            if (!string.IsNullOrEmpty(item.ViewName) && (_existingViewNamesCache.Contains(item.ViewName) || createdInRun.Contains(item.ViewName)))
            {
                if (resolutionMode == DuplicateResolutionMode.Skip)
                { item.Status = "Skipped (Duplicate Name)"; return null; }
                else if (resolutionMode == DuplicateResolutionMode.CreateWithSuffix)
                    item.ViewName = GetUniqueViewName(doc, item.ViewName, createdInRun);
            }

            // The rule's view type id chooses the view family. If it is absent or unresolvable,
            // nothing is created.
            ViewFamilyType vft = null;
            if (item.Rule?.RevitViewType != null && item.Rule.RevitViewType.Id > 0)
                vft = GetCachedViewFamilyType(doc, item.Rule.RevitViewType.Id);
            if (vft == null)
            { item.Status = "Error: Invalid or Missing View Type"; return null; }

            View newView = null;
            try
            {
                // Dispatches on the view family: 3D views become isometric, the three plan
                // families need a level, sections and elevations use helpers, and any other family
                // only gets a warning.
                if (vft.ViewFamily == ViewFamily.ThreeDimensional)
                    newView = View3D.CreateIsometric(doc, vft.Id);
                else if (vft.ViewFamily == ViewFamily.FloorPlan || vft.ViewFamily == ViewFamily.CeilingPlan || vft.ViewFamily == ViewFamily.StructuralPlan)
                {
                    // Gives null when a specific level was requested but cannot be found, or when
                    // the document has no levels at all.
                    var lvl = ResolveRevitLevel(doc, item);
                    if (lvl == null)
                    {
                        item.Status = "Error: Level required for " + vft.ViewFamily.ToString();
                        return null;
                    }
                    newView = ViewPlan.Create(doc, vft.Id, lvl.Id);
                    if (newView is ViewPlan createdPlan)
                    {
                        // The cache is loaded before the add. Adding to a still-null cache would
                        // make it non-null with just this plan, and EnsureHostPlans would then
                        // never collect the rest.
                        EnsureHostPlans(doc);
                        _hostPlansCache?.Add(createdPlan);
                    }
                }
                else if (vft.ViewFamily == ViewFamily.Section)
                    newView = CreateSectionView(doc, vft, item);
                else if (vft.ViewFamily == ViewFamily.Elevation)
                    newView = CreateElevationView(doc, vft, item);
                else
                { item.Status = $"Warning: {vft.ViewFamily} views cannot be created in bulk yet."; return null; }
            }
            catch (Exception ex)
            { item.Status = "Error: Creation failed - " + ex.Message; return null; }

            // The section and elevation helpers can return null after writing their own Status, so
            // there is nothing to overwrite here.
            if (newView == null) return null;

            try
            {
                // The name is sanitized first and then made unique. For example, if "Level 1 Plan"
                // is already taken, the view becomes "Level 1 Plan_1", and item.ViewName reports
                // that final name.
                newView.Name = GetUniqueViewName(doc,
                    RevitNameUtils.SanitizeName(item.ViewName), createdInRun);
                item.ViewName = newView.Name;
                createdInRun.Add(newView.Name);
                _existingViewNamesCache?.Add(newView.Name);  // keep cache consistent
            }
            catch (Exception)
            {
                // The view keeps the default name Revit gave it. That name is still recorded as
                // taken so later items do not collide with it.
                item.Status = "Warning: Failed to rename view";
                try { if (!string.IsNullOrEmpty(newView.Name)) { createdInRun.Add(newView.Name); _existingViewNamesCache?.Add(newView.Name); } } catch { }
            }

            // Read before the template steps so the scope box request is fixed independently of
            // what the templates do.
            bool scopeBoxRequested = item.ScopeBox != null && item.ScopeBox.Id > 0;
            ApplyPreviewTemplates(newView, item);        // must be before scopeBox (template resets it)
            if (scopeBoxRequested)
                TrySetUserValue(newView, item, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP,
                    Compatibility.ToElementId(item.ScopeBox.Id), "scope box");
            // Phase and title come after the scope box, and scale comes last so it can override a
            // scale set by a template.
            ApplyPhaseAndPhaseFilter(doc, newView, item);
            if (!string.IsNullOrEmpty(item.TitleOnSheet))
                TrySetUserValue(newView, item, BuiltInParameter.VIEW_DESCRIPTION,
                    item.TitleOnSheet, "title on sheet");
            ApplyScale(newView, item);

            return newView;
        }

        /// <summary>
        /// Tries ids in priority order: item.Level, then item.LevelId, then the rule's target
        /// level. The first id that resolves to a Level wins. Example: Level id 0, LevelId 312 with
        /// no element, rule target 400 that is valid; the result is level 400.
        /// </summary>
        Level ResolveRevitLevel(Document doc, PreviewItem item)
        {
            Level TryGetLevelById(long id)
            {
                if (id <= 0 || doc == null) return null;
                try { return doc.GetElement(Compatibility.ToElementId(id)) as Level; }
                catch { return null; }
            }

            // The first positive id, whether or not it resolves. It is used only to decide whether
            // the lowest-level fallback is allowed.
            long requestedId =
                (item.Level?.Id ?? 0) > 0 ? item.Level.Id :
                item.LevelId > 0 ? item.LevelId :
                item.Rule?.TargetLevel?.Id ?? 0;

            // First try the explicitly resolved value already present on the item.
            var resolved =
                TryGetLevelById(item.Level?.Id ?? 0) ??
                TryGetLevelById(item.LevelId) ??
                TryGetLevelById(item.Rule?.TargetLevel?.Id ?? 0);

            if (resolved != null)
            {
                // Copies the found level back onto the item's empty fields so that later steps and
                // the preview see it.
                AttachResolvedLevel(item, resolved);
                return resolved;
            }

            // If the user selected a specific level, do not silently fall back to a different one.
            if (requestedId > 0) return null;

            // Reached only when no id was given at all. A failing collector leaves an empty list,
            // and then null is returned.
            if (_documentLevelsCache == null)
            {
                try
                {
                    _documentLevelsCache = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .ToList();
                }
                catch { _documentLevelsCache = new List<Level>(); }
            }

            var fallbackLevel = _documentLevelsCache.FirstOrDefault();
            if (fallbackLevel != null) AttachResolvedLevel(item, fallbackLevel);
            return fallbackLevel;
        }

        /// <summary>
        /// Fills only blank fields. Positive ids and real names already on the item are kept, and a
        /// LevelName of "NA" counts as blank and is replaced.
        /// </summary>
        static void AttachResolvedLevel(PreviewItem item, Level level)
        {
            if (item == null || level == null) return;

            long id = Compatibility.GetIdValue(level.Id);
            if (item.Level == null || item.Level.Id <= 0)
            {
                item.Level = new LevelInfo
                {
                    Id = id,
                    Name = level.Name,
                    CustomName = level.Name
                };
            }

            if (item.LevelId <= 0) item.LevelId = id;

            if (string.IsNullOrWhiteSpace(item.LevelName) || item.LevelName == "NA")
                item.LevelName = level.Name;
        }

        /// <summary>
        /// The box comes from the scope box, the model extents or a default span, in that order.
        /// </summary>
        View CreateSectionView(Document doc, ViewFamilyType vft, PreviewItem item)
        {
            var box = BuildDefaultSectionBox(doc, item);
            return ViewSection.CreateSection(doc, vft.Id, box);
        }

        /// <summary>
        /// Places a marker at the centre of the scope box, or at the origin, and builds its first
        /// elevation on a host plan. If that fails, the marker is deleted so no empty marker stays
        /// in the model.
        /// </summary>
        View CreateElevationView(Document doc, ViewFamilyType vft, PreviewItem item)
        {
            View hostPlanView = FindHostPlanForElevation(doc, item);
            if (hostPlanView == null)
            {
                item.Status = "Error: Elevation requires at least one existing floor/ceiling/structural plan view.";
                return null;
            }

            // Used when no scope box is set or its bounds could not be read.
            XYZ markerPoint = XYZ.Zero;
            if (item.ScopeBox != null && item.ScopeBox.Id > 0)
            {
                var bb = GetCachedScopeBoxBounds(doc, item.ScopeBox.Id);
                if (bb != null) markerPoint = (bb.Min + bb.Max) * 0.5;
            }

            // Marker scale: the item's scale if positive, otherwise 100. ApplyScale later sets the
            // view's own scale.
            int viewScale = (item.ViewScale > 0) ? item.ViewScale : 100;
            ElevationMarker marker = null;
            try
            {
                marker = ElevationMarker.CreateElevationMarker(doc, vft.Id, markerPoint, viewScale);
                // Index 0 is the first of the marker's elevation slots.
                ViewSection elev = marker.CreateElevation(doc, hostPlanView.Id, 0);
                if (elev == null)
                {
                    // Remove the orphaned marker to avoid leaving floating elements in the project.
                    try { doc.Delete(marker.Id); } catch { }
                    item.Status = "Error: Elevation requires at least one existing floor/ceiling/structural plan view.";
                    return null;
                }
                return elev;
            }
            catch (Exception ex)
            {
                // The marker may already exist when a later call throws, so it is removed here
                // too.
                if (marker != null) { try { doc.Delete(marker.Id); } catch { } }
                item.Status = "Error: Creation failed - " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Looks for a host plan on the item's level first, then on the rule's target level, then
        /// on any level. Each step uses the same type priority from PickElevationHost.
        /// </summary>
        ViewPlan FindHostPlanForElevation(Document doc, PreviewItem item)
        {
            EnsureHostPlans(doc);
            var candidates = _hostPlansCache ?? new List<ViewPlan>();

            if (item.Level != null && item.Level.Id > 0)
            {
                // Plans are matched by their generating level. Plans with no GenLevel are left
                // out.
                var sameLevel = PickElevationHost(candidates.Where(v => v.GenLevel != null && v.GenLevel.Id == Compatibility.ToElementId(item.Level.Id)));
                if (sameLevel != null) return sameLevel;
            }

            if (item.Rule?.TargetLevel != null && item.Rule.TargetLevel.Id > 0)
            {
                var sameTargetLevel = PickElevationHost(candidates.Where(v => v.GenLevel != null && v.GenLevel.Id == Compatibility.ToElementId(item.Rule.TargetLevel.Id)));
                if (sameTargetLevel != null) return sameTargetLevel;
            }

            return PickElevationHost(candidates);
        }

        /// <summary>
        /// Drops deleted or non-host plans, then returns the first floor plan, else the first
        /// engineering plan, else the first ceiling plan, in cache order. Returns null when none
        /// remain.
        /// </summary>
        static ViewPlan PickElevationHost(IEnumerable<ViewPlan> views)
        {
            var ordered = views
                .Where(v => v != null && v.IsValidObject && IsElevationHostPlan(v))
                .ToList();

            ViewType[] priority = new ViewType[]
            {
                ViewType.FloorPlan,
                ViewType.EngineeringPlan,
                ViewType.CeilingPlan
            };

            foreach (var preferred in priority)
            {
                var match = ordered.FirstOrDefault(v => v.ViewType == preferred);
                if (match != null) return match;
            }

            return null;
        }

        /// <summary>
        /// Accepts exactly the three types listed in PickElevationHost's priority array, so every
        /// plan that passes this filter can be picked.
        /// </summary>
        static bool IsElevationHostPlan(ViewPlan view)
        {
            return view.ViewType == ViewType.FloorPlan
                || view.ViewType == ViewType.EngineeringPlan
                || view.ViewType == ViewType.CeilingPlan;
        }

        /// <summary>
        /// With neither a scope box nor model extents, it uses a 100 by 20 by 40 span centred on
        /// the origin, in Revit internal units (feet). A scope box id whose bounds cannot be read
        /// also lands on this default and does not fall back to model extents.
        /// </summary>
        BoundingBoxXYZ BuildDefaultSectionBox(Document doc, PreviewItem item)
        {
            XYZ spanMin = new XYZ(-50, -10, -20), spanMax = new XYZ(50, 10, 20);
            if (item.ScopeBox != null && item.ScopeBox.Id > 0)
            {
                var bb = GetCachedScopeBoxBounds(doc, item.ScopeBox.Id);
                if (bb != null) { spanMin = bb.Min; spanMax = bb.Max; }
            }
            else
            {
                var modelExtents = TryGetModelExtents(doc);
                if (modelExtents != null) { spanMin = modelExtents.Min; spanMax = modelExtents.Max; }
            }
            return BuildVerticalSectionBox(spanMin, spanMax);
        }

        /// <summary>
        /// Example: min (0,0,0), max (100,20,30) gives width 100, depth 20, height 30. It looks
        /// along -Y with right = +X, half sizes 51, 16 and 11, and origin (50,10,15).
        /// </summary>
        static BoundingBoxXYZ BuildVerticalSectionBox(XYZ worldMin, XYZ worldMax)
        {
            double minX = Math.Min(worldMin.X, worldMax.X);
            double minY = Math.Min(worldMin.Y, worldMax.Y);
            double minZ = Math.Min(worldMin.Z, worldMax.Z);
            double maxX = Math.Max(worldMin.X, worldMax.X);
            double maxY = Math.Max(worldMin.Y, worldMax.Y);
            double maxZ = Math.Max(worldMin.Z, worldMax.Z);

            // A minimum of 1.0 keeps a flat or single-point span from producing a zero-size box.
            double width = Math.Max(maxX - minX, 1.0);
            double depth = Math.Max(maxY - minY, 1.0);
            double height = Math.Max(maxZ - minZ, 1.0);

            // The section looks across the longer plan side, so that side fills the view width. On
            // a tie it faces along X.
            bool facingX = width >= depth;

            XYZ viewDir = facingX ? new XYZ(0, -1, 0) : new XYZ(-1, 0, 0);
            XYZ upDir = XYZ.BasisZ;
            // Up crossed with the view direction gives the right direction, so right, up and view
            // form a right-handed frame. For a view along -Y, right is +X.
            XYZ rightDir = upDir.CrossProduct(viewDir);

            // Each half size adds a 1.0 margin beyond the span on every side.
            double halfHoriz = (facingX ? width : depth) * 0.5 + 1.0;
            double halfVert = height * 0.5 + 1.0;
            double halfDepth = (facingX ? depth : width) * 0.5 + 1.0;

            // Min and Max are given in this local frame, centred on the origin of the span.
            Transform tf = Transform.Identity;
            tf.Origin = new XYZ((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);
            tf.BasisX = rightDir;
            tf.BasisY = upDir;
            tf.BasisZ = viewDir;

            return new BoundingBoxXYZ
            {
                Transform = tf,
                Min = new XYZ(-halfHoriz, -halfVert, -halfDepth),
                Max = new XYZ(halfHoriz, halfVert, halfDepth)
            };
        }

        /// <summary>
        /// Computed at most once per instance. A thrown collector or an empty result both leave
        /// null, and null is then returned on every later call.
        /// </summary>
        BoundingBoxXYZ TryGetModelExtents(Document doc)
        {
            if (_modelExtentsChecked) return _modelExtents;
            _modelExtentsChecked = true;
            try
            {
                var categories = new List<ElementId>
                {
                    Compatibility.ToElementId((long)BuiltInCategory.OST_Walls),
                    Compatibility.ToElementId((long)BuiltInCategory.OST_Floors),
                    Compatibility.ToElementId((long)BuiltInCategory.OST_Roofs),
                    Compatibility.ToElementId((long)BuiltInCategory.OST_Columns),
                    Compatibility.ToElementId((long)BuiltInCategory.OST_StructuralColumns),
                    Compatibility.ToElementId((long)BuiltInCategory.OST_StructuralFraming),
                    Compatibility.ToElementId((long)BuiltInCategory.OST_GenericModel)
                };
                bool found = false;
                double userMinX = 0, userMinY = 0, userMinZ = 0, userMaxX = 0, userMaxY = 0, userMaxZ = 0;
                var collector = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType();

                foreach (Element e in collector)
                {
                    BoundingBoxXYZ bb;
                    try { bb = e.get_BoundingBox(null); }
                    catch { continue; }
                    if (bb == null) continue;

                    double dx = Math.Abs(bb.Max.X - bb.Min.X);
                    double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                    double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
                    // Elements larger than 5000 along any axis are left out of the union, so a
                    // single oversized element cannot stretch the extents.
                    if (dx > 5000 || dy > 5000 || dz > 5000) continue;

                    // The first box seeds the extremes, and later boxes only widen them.
                    if (!found)
                    {
                        userMinX = bb.Min.X; userMinY = bb.Min.Y; userMinZ = bb.Min.Z;
                        userMaxX = bb.Max.X; userMaxY = bb.Max.Y; userMaxZ = bb.Max.Z;
                        found = true;
                    }
                    else
                    {
                        userMinX = Math.Min(userMinX, bb.Min.X); userMinY = Math.Min(userMinY, bb.Min.Y); userMinZ = Math.Min(userMinZ, bb.Min.Z);
                        userMaxX = Math.Max(userMaxX, bb.Max.X); userMaxY = Math.Max(userMaxY, bb.Max.Y); userMaxZ = Math.Max(userMaxZ, bb.Max.Z);
                    }
                }

                if (found) _modelExtents = new BoundingBoxXYZ { Min = new XYZ(userMinX, userMinY, userMinZ), Max = new XYZ(userMaxX, userMaxY, userMaxZ) };
            }
            catch { _modelExtents = null; }
            return _modelExtents;
        }

        /// <summary>
        /// Nothing happens unless a phase id is set. The filter name is then looked up
        /// case-insensitively among the document's filters.
        /// </summary>
        void ApplyPhaseAndPhaseFilter(Document doc, View view, PreviewItem item)
        {
            if (item.Phase == null || item.Phase.Id <= 0) return;
            TrySetUserValue(view, item, BuiltInParameter.VIEW_PHASE, Compatibility.ToElementId(item.Phase.Id), "phase");

            if (string.IsNullOrWhiteSpace(item.Phase.PhaseFilter)) return;
            EnsurePhaseFilters(doc);

            // A document filter literally named "None" wins here, before the special case below.
            if (_phaseFilterCache != null && _phaseFilterCache.TryGetValue(item.Phase.PhaseFilter, out var matched) && matched != null)
            {
                TrySetUserValue(view, item, BuiltInParameter.VIEW_PHASE_FILTER, matched.Id, "phase filter");
                return;
            }

            // Explicitly handle "None" — map to invalid element id (no filter)
            if (string.Equals(item.Phase.PhaseFilter, "None", StringComparison.OrdinalIgnoreCase))
            {
                // InvalidElementId clears the phase filter on the view.
                TrySetUserValue(view, item, BuiltInParameter.VIEW_PHASE_FILTER, ElementId.InvalidElementId, "phase filter");
                return;
            }

            // A name that matches neither a filter nor "None" leaves the view's current filter and
            // adds only a warning.
            AppendItemStatus(item, "Warning: Phase filter '" + item.Phase.PhaseFilter + "' was not found");
        }

        /// <summary>
        /// Target scale comes from the item's scale, then the scope box's scale, then 100. Example:
        /// item scale 0 and scope box scale 50 give 50. The scale is written only when it differs.
        /// </summary>
        void ApplyScale(View view, PreviewItem item)
        {
            if (view == null || view.IsTemplate) return;
            int targetScale = item.ViewScale > 0 ? item.ViewScale :
                              item.ScopeBox?.Scale > 0 ? item.ScopeBox.Scale : 100;
            try { if (view.Scale != targetScale) view.Scale = targetScale; }
            catch
            {
                try
                {
                    var scaleParam = view.get_Parameter(BuiltInParameter.VIEW_SCALE);
                    // A read-only scale on a view with a template is taken to be
                    // template-controlled, so the template is removed and the scale set again.
                    if (scaleParam != null && scaleParam.IsReadOnly && view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId)
                    { view.ViewTemplateId = ElementId.InvalidElementId; view.Scale = targetScale;
                      AppendItemStatus(item, "Warning: Final template was not kept so the preview scale could be applied"); return; }
                }
                catch { }
                // If setting the scale still fails after the template was cleared, the template
                // stays cleared and this generic warning is added.
                AppendItemStatus(item, "Warning: Scale not applied");
            }
        }

        string GetUniqueViewName(Document doc, string baseName, HashSet<string> createdInRun)
        {
            // Both sets are checked, so names from earlier in this run and names in the document
            // are avoided.
            if (_existingViewNamesCache == null)
                _existingViewNamesCache = new ProjectDataService().GetExistingViewNames(doc);
            string nameBase = string.IsNullOrWhiteSpace(baseName) ? "Talvinia Tools View" : baseName;
            string name = nameBase; int count = 1;
            // Suffixes count up from _1. Example: if "A" and "A_1" exist, the result is "A_2". A
            // blank base name falls back to "Talvinia Tools View".
            while (createdInRun.Contains(name) || _existingViewNamesCache.Contains(name))
                name = $"{nameBase}_{count++}";
            return name;
        }

        // ─── Template application (by ID — avoids iterating all templates) ─

        void ApplyPreviewTemplates(View view, PreviewItem item)
        {
            // Copies the settings of up to four templates in a fixed order, so later ones override
            // earlier ones on shared settings. It then links the final template, which governs the
            // view afterwards. Status lines are added only for slots that have an id.
            if (view == null || item == null) return;
            // Unlike AppendItemStatus, this check is case-sensitive and does not replace "Ready".
            // For example, "Ready" becomes "Ready | Applied 1st Template".
            Func<string, string, string> appendStatus = (oldStatus, toAdd) =>
            {
                if (string.IsNullOrWhiteSpace(oldStatus)) return toAdd;
                if (oldStatus.Contains(toAdd)) return oldStatus;
                return oldStatus + " | " + toAdd;
            };

            // The id from GetSecondTemplateId is used in the fourth position and is reported as
            // "View Template 4".
            long firstId = GetFirstTemplateId(item), t2Id = GetTemplate2Id(item);
            long t3Id = GetTemplate3Id(item), secondId = GetSecondTemplateId(item), finalId = GetFinalTemplateId(item);
            // If the same id appears in two slots, it is applied once and both slots report it as
            // applied.
            var appliedTemplateIds = new HashSet<long>();

            bool firstApplied = ApplyTemplateParametersById(view, firstId, appliedTemplateIds);
            bool secondApplied = ApplyTemplateParametersById(view, t2Id, appliedTemplateIds);
            bool thirdApplied = ApplyTemplateParametersById(view, t3Id, appliedTemplateIds);
            bool fourthApplied = ApplyTemplateParametersById(view, secondId, appliedTemplateIds);
            bool finalApplied = AssignFinalTemplateById(view, finalId);

            if (firstId > 0) item.Status = appendStatus(item.Status, firstApplied ? "Applied 1st Template" : "Warning: 1st Template not applied");
            if (t2Id > 0) item.Status = appendStatus(item.Status, secondApplied ? "Applied View Template 2" : "Warning: View Template 2 not applied");
            if (t3Id > 0) item.Status = appendStatus(item.Status, thirdApplied ? "Applied View Template 3" : "Warning: View Template 3 not applied");
            if (secondId > 0) item.Status = appendStatus(item.Status, fourthApplied ? "Applied View Template 4" : "Warning: View Template 4 not applied");
            if (finalId > 0) item.Status = appendStatus(item.Status, finalApplied ? "Assigned Final Template" : "Warning: Final Template not assigned");
        }

        /// <summary>
        /// Checks the explicit id first and then the template object. This slot has no fallback to
        /// the rule.
        /// </summary>
        long GetFirstTemplateId(PreviewItem item)
        {
            if (item == null) return 0;
            if (item.FirstTemplateId > 0) return item.FirstTemplateId;
            if (item.FirstTemplate != null && item.FirstTemplate.Id > 0) return item.FirstTemplate.Id;
            return 0;
        }

        /// <summary>
        /// Checks the item's id, then the item's object, then the rule's Template2.
        /// </summary>
        long GetTemplate2Id(PreviewItem item)
        {
            if (item == null) return 0;
            if (item.Template2Id > 0) return item.Template2Id;
            if (item.Template2 != null && item.Template2.Id > 0) return item.Template2.Id;
            if (item.Rule?.Template2 != null && item.Rule.Template2.Id > 0) return item.Rule.Template2.Id;
            return 0;
        }

        long GetTemplate3Id(PreviewItem item)
        {
            if (item == null) return 0;
            if (item.Template3Id > 0) return item.Template3Id;
            if (item.Template3 != null && item.Template3.Id > 0) return item.Template3.Id;
            if (item.Rule?.Template3 != null && item.Rule.Template3.Id > 0) return item.Rule.Template3.Id;
            return 0;
        }

        /// <summary>
        /// Checks only the item's own id and object, with no fallback to the rule.
        /// </summary>
        long GetSecondTemplateId(PreviewItem item)
        {
            if (item == null) return 0;
            if (item.SecondTemplateId > 0) return item.SecondTemplateId;
            if (item.SecondTemplate != null && item.SecondTemplate.Id > 0) return item.SecondTemplate.Id;
            return 0;
        }

        /// <summary>
        /// Falls back to the rule's ViewTemplate last, so the rule's template becomes the final
        /// governing template.
        /// </summary>
        long GetFinalTemplateId(PreviewItem item)
        {
            if (item == null) return 0;
            if (item.FinalTemplateId > 0) return item.FinalTemplateId;
            if (item.FinalTemplate != null && item.FinalTemplate.Id > 0) return item.FinalTemplate.Id;
            if (item.Rule?.ViewTemplate != null && item.Rule.ViewTemplate.Id > 0) return item.Rule.ViewTemplate.Id;
            return 0;
        }

        /// <summary>
        /// ApplyViewTemplateParameters copies the template's settings once without linking the view
        /// to it. An id already in the set returns true without applying again.
        /// </summary>
        bool ApplyTemplateParametersById(View view, long templateId, HashSet<long> applied)
        {
            if (view == null || templateId <= 0) return false;
            if (applied != null && applied.Contains(templateId)) return true;
            try
            {
                Document doc = view.Document;
                if (doc == null) return false;
                View templateView = GetCachedTemplateView(doc, templateId);
                if (templateView == null) return false;
                view.ApplyViewTemplateParameters(templateView);
                applied?.Add(templateId);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike the copy slots, this links the template by id, so its controlled parameters
        /// become read-only on the view.
        /// </summary>
        bool AssignFinalTemplateById(View view, long templateId)
        {
            if (view == null || templateId <= 0) return false;
            try
            {
                Document doc = view.Document;
                if (doc == null) return false;
                View templateView = GetCachedTemplateView(doc, templateId);
                if (templateView == null) return false;
                if (!view.IsTemplate) view.ViewTemplateId = Compatibility.ToElementId(templateId);
                return true;
            }
            catch { return false; }
        }

        void TrySetParam(View view, BuiltInParameter bip, object value)
        {
            TrySetParamCore(view, bip, value);
        }

        /// <summary>
        /// Handles ElementId, string, int and double values. Any other type, a missing or read-only
        /// parameter, or an exception returns false. A boxed long is not an int and would be
        /// refused.
        /// </summary>
        static bool TrySetParamCore(View view, BuiltInParameter bip, object value)
        {
            try
            {
                Parameter p = view.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return false;

                if (value is ElementId eid)
                    p.Set(eid);
                else if (value is string s)
                    p.Set(s);
                else if (value is int i)
                    p.Set(i);
                else if (value is double d)
                    p.Set(d);
                else
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Since the final template is linked before this runs, a parameter it controls is
        /// read-only. In that case the template is removed and the write retried, and the status
        /// records that the template was dropped.
        /// </summary>
        void TrySetUserValue(View view, PreviewItem item, BuiltInParameter bip, object value, string label)
        {
            if (view == null) return;

            // First try normally.
            if (TrySetParamCore(view, bip, value)) return;

            // If the target parameter is locked by a final view template, remove the template and retry.
            try
            {
                var p = view.get_Parameter(bip);
                if (p != null && p.IsReadOnly && view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    if (TrySetParamCore(view, bip, value))
                    {
                        AppendItemStatus(item, "Warning: Final template was not kept so " + label + " could be applied");
                        return;
                    }
                }
            }
            catch { }

            // Reached when the first write failed and either the parameter was not template-locked
            // or the retry failed too.
            AppendItemStatus(item, "Warning: " + label + " not applied");
        }

        /// <summary>
        /// A blank or "Ready" status is replaced. A message already present, compared
        /// case-insensitively, is not added again. Example: "Applied 1st Template" plus "Warning:
        /// scope box not applied" becomes both joined with " | ".
        /// </summary>
        static void AppendItemStatus(PreviewItem item, string message)
        {
            if (item == null || string.IsNullOrWhiteSpace(message)) return;

            string oldStatus = item.Status ?? "";
            if (string.IsNullOrWhiteSpace(oldStatus) || oldStatus == "Ready")
            {
                item.Status = message;
                return;
            }

            if (oldStatus.IndexOf(message, StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            item.Status = oldStatus + " | " + message;
        }
        /// <summary>
        /// Temporarily changes the item's name, scope box and mode, and the finally block restores
        /// them even if creation throws. Only Status changes stay on the item, so the final parent
        /// name is read from the returned view.
        /// </summary>
        public View CreateParentView(Document doc, PreviewItem item, long parentScopeBoxId,
            DuplicateResolutionMode resolutionMode, HashSet<string> createdInRun, string groupKey)
        {
            var oldScopeBox = item.ScopeBox;
            var oldMode = item.ScopeBoxMode;
            var oldName = item.ViewName;

            View created = null;
            try
            {
                string baseRawName = (oldName ?? "").Trim();
                string parentRawName = (item.ParentViewName ?? "").Trim();
                // A blank parent name, or one equal to the view name, gets " Parent" appended
                // unless it already ends in "Parent". Example: "L1 Plan" becomes "L1 Plan Parent";
                // with both names blank the result is "Parent View Parent".
                if (string.IsNullOrWhiteSpace(parentRawName) ||
                    string.Equals(parentRawName, baseRawName, StringComparison.OrdinalIgnoreCase))
                {
                    string root = string.IsNullOrWhiteSpace(baseRawName) ? "Parent View" : baseRawName;
                    item.ViewName = root.EndsWith("Parent", StringComparison.OrdinalIgnoreCase)
                        ? root
                        : root + " Parent";
                }
                else
                {
                    item.ViewName = parentRawName;
                }

                // A positive id gives the parent that scope box. Otherwise the parent has none.
                if (parentScopeBoxId > 0)
                { item.ScopeBox = new ScopeBoxInfo { Id = parentScopeBoxId, Name = "Parent" }; item.ScopeBoxMode = "Parent"; }
                else
                { item.ScopeBox = null; item.ScopeBoxMode = "Independent View"; }

                created = CreateIndependentViewInternal(doc, item, resolutionMode, createdInRun);
            }
            finally { item.ScopeBox = oldScopeBox; item.ScopeBoxMode = oldMode; item.ViewName = oldName; }

            // Stored only on success, so a failed group has no entry here.
            if (created != null && !string.IsNullOrEmpty(groupKey))
                ParentViewCache[groupKey] = created.Id;

            return created;
        }

        /// <summary>
        /// Returns null without setting a status when the parent id is null or invalid. A parent id
        /// that no longer resolves to a view sets an error instead.
        /// </summary>
        public View CreateDependentView(Document doc, PreviewItem childItem, ElementId parentViewId, HashSet<string> createdInRun)
        {
            if (parentViewId == null || parentViewId == ElementId.InvalidElementId) return null;

            View parentView = doc.GetElement(parentViewId) as View;
            if (parentView == null)
            {
                childItem.Status = "Error: Parent view not found";
                return null;
            }

            View createdView = null;
            try
            {
                // AsDependent makes a view that shares the parent's model content and takes its
                // own crop.
                ElementId dependentViewId = parentView.Duplicate(ViewDuplicateOption.AsDependent);
                createdView = doc.GetElement(dependentViewId) as View;
            }
            catch (Exception ex)
            {
                childItem.Status = "Error: Dependent view creation failed - " + ex.Message;
                return null;
            }

            if (createdView == null)
            {
                childItem.Status = "Error: Dependent view creation returned null";
                return null;
            }

            try
            {
                // The same sanitize-then-suffix naming as independent views. If renaming fails,
                // the view keeps Revit's generated name.
                string name = GetUniqueViewName(doc,
                    RevitNameUtils.SanitizeName(childItem.ViewName), createdInRun);
                createdView.Name = name;
                childItem.ViewName = name;
                createdInRun.Add(name);
                if (_existingViewNamesCache != null) _existingViewNamesCache.Add(name);
            }
            catch (Exception)
            {
                childItem.Status = "Warning: Failed to rename dependent view";
            }

            // The same post-creation order as independent views, so the dependent's scope box,
            // phase, title and scale override what the templates set.
            ApplyPreviewTemplates(createdView, childItem);   // must be before scopeBox (template resets it)
            if (childItem.ScopeBox != null && childItem.ScopeBox.Id > 0)
                TrySetUserValue(createdView, childItem, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP,
                    Compatibility.ToElementId(childItem.ScopeBox.Id), "scope box");
            ApplyPhaseAndPhaseFilter(doc, createdView, childItem);
            if (!string.IsNullOrEmpty(childItem.TitleOnSheet))
                TrySetUserValue(createdView, childItem, BuiltInParameter.VIEW_DESCRIPTION,
                    childItem.TitleOnSheet, "title on sheet");
            ApplyScale(createdView, childItem);

            // Recorded even when some later step only added warnings, since the view exists by
            // this point.
            if (!DependentViewsByParent.ContainsKey(parentViewId))
                DependentViewsByParent[parentViewId] = new List<View>();
            DependentViewsByParent[parentViewId].Add(createdView);
            return createdView;
        }
    }
}
