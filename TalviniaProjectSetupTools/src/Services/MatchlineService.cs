/*
 * Places matchlines and cross-reference text notes where the scope boxes of related views overlap
 * in plan. Each public entry point takes groups of views, skips groups with fewer than two usable
 * views, and runs every placement inside one transaction, which is rolled back and rethrown on
 * failure. Every pair of views in a group is tested for XY overlap of their scope boxes. The
 * overlap rectangle is then matched to an existing matchline element or turned into a computed
 * line, and an optional detail line and text notes naming the other view are added. With a host
 * view, all lines and notes go on that view; without one, each view of the pair gets its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Talvinia.ProjectSetupTools.Utilities;

namespace Talvinia.ProjectSetupTools.Services
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls; all data arrives through
    /// method arguments.
    /// </summary>
    public class MatchlineService
    {
        /// <summary>
        /// Dictionary form: each key is looked up as the parent view that receives the lines and
        /// notes for its list of views. Nothing happens when matchlines are off, when the tag id is
        /// not positive, or when that id does not resolve to a TextNoteType. Keys that are not
        /// views, and lists that are null or hold fewer than two views, are skipped.
        /// </summary>
        public void ProcessMatchlines(Document doc, Dictionary<ElementId, List<View>> dependentViewsByParent, bool applyMatchlines, bool drawDetailLine, long selectedTagId, long selectedStyleId)
        {
            if (!applyMatchlines) return;
            if (selectedTagId <= 0) return; // No tag selected
            
            TextNoteType textNoteType = doc.GetElement(selectedTagId.ToElementId()) as TextNoteType;
            if (textNoteType == null) return;

            // One transaction covers every group, so a throw anywhere undoes all lines and notes
            // already placed in this call. The catch rolls back only while the transaction is
            // still open, then rethrows to the caller.
            using (Transaction tx = new Transaction(doc, "Place Matchlines and Tags"))
            {
                tx.Start();
                try
                {
                    foreach (var kvp in dependentViewsByParent)
                    {
                        View parentView = doc.GetElement(kvp.Key) as View;
                        if (parentView != null)
                        {
                            List<View> relatedViews = kvp.Value;
                            if (relatedViews == null || relatedViews.Count < 2) continue;

                            ProcessDependentMode(doc, parentView, relatedViews, drawDetailLine, selectedStyleId, textNoteType.Id);
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Group form: the same early exits apply, plus a null sequence. Null views and views whose
        /// Revit object is no longer valid are dropped before the two-view minimum is checked
        /// again, so a group of three with two deleted views is skipped.
        /// </summary>
        public void ProcessMatchlines(Document doc, IEnumerable<ViewGroupForMatchline> viewGroups, bool applyMatchlines, bool drawDetailLine, long selectedTagId, long selectedStyleId)
        {
            if (!applyMatchlines) return;
            if (selectedTagId <= 0) return;
            if (viewGroups == null) return;

            TextNoteType textNoteType = doc.GetElement(selectedTagId.ToElementId()) as TextNoteType;
            if (textNoteType == null) return;

            using (Transaction tx = new Transaction(doc, "Place Matchlines and Tags"))
            {
                tx.Start();
                try
                {
                    foreach (var viewGroup in viewGroups)
                    {
                        if (viewGroup?.Views == null || viewGroup.Views.Count < 2) continue;

                        List<View> relatedViews = viewGroup.Views.Where(v => v != null && v.IsValidObject).ToList();
                        if (relatedViews.Count < 2) continue;

                        // A valid host view selects dependent mode, where the host carries every
                        // line and note; otherwise each view in a pair is annotated on itself.
                        if (viewGroup.HostView != null && viewGroup.HostView.IsValidObject)
                        {
                            ProcessDependentMode(doc, viewGroup.HostView, relatedViews, drawDetailLine, selectedStyleId, textNoteType.Id);
                        }
                        else
                        {
                            ProcessIndependentMode(doc, relatedViews, drawDetailLine, selectedStyleId, textNoteType.Id);
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Tests every unordered pair once (j starts after i), so n views give n(n-1)/2 checks; for
        /// example, 4 views give 6. For each overlapping pair, the matchline is resolved on the
        /// parent view, drawn if requested, and tagged on both sides.
        /// </summary>
        private void ProcessDependentMode(Document doc, View parentView, List<View> relatedViews, bool drawDetailLine, long selectedStyleId, ElementId textNoteTypeId)
        {
            for (int i = 0; i < relatedViews.Count; i++)
            {
                for (int j = i + 1; j < relatedViews.Count; j++)
                {
                    View v1 = relatedViews[i];
                    View v2 = relatedViews[j];

                    if (TryGetOverlap(v1, v2, doc, out BoundingBoxXYZ intersection))
                    {
                        if (intersection == null) continue;
                        Curve matchlineCurve = ResolveMatchlineCurve(doc, parentView, intersection);
                        if (matchlineCurve == null) continue;

                        if (drawDetailLine)
                        {
                            TryDrawDetailLine(doc, parentView, matchlineCurve, selectedStyleId);
                        }

                        PlaceTwoTagsOnHost(doc, parentView, matchlineCurve, v1, v2, textNoteTypeId);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same pair loop as dependent mode, but both curves are resolved before either is
        /// drawn. Each view gets a line in its own view plus one note naming the other view, and a
        /// null curve for one view does not stop the other.
        /// </summary>
        private void ProcessIndependentMode(Document doc, List<View> relatedViews, bool drawDetailLine, long selectedStyleId, ElementId textNoteTypeId)
        {
            for (int i = 0; i < relatedViews.Count; i++)
            {
                for (int j = i + 1; j < relatedViews.Count; j++)
                {
                    View v1 = relatedViews[i];
                    View v2 = relatedViews[j];

                    if (TryGetOverlap(v1, v2, doc, out BoundingBoxXYZ intersection))
                    {
                        if (intersection == null) continue;

                        // --- HOST V1 ---
                        Curve mlCurve1 = ResolveMatchlineCurve(doc, v1, intersection);
                        Curve mlCurve2 = ResolveMatchlineCurve(doc, v2, intersection);

                        if (mlCurve1 != null)
                        {
                            if (drawDetailLine)
                            {
                                TryDrawDetailLine(doc, v1, mlCurve1, selectedStyleId);
                            }
                            PlaceSingleTagOnHost(doc, v1, mlCurve1, v2, textNoteTypeId);
                        }

                        // --- HOST V2 ---
                        if (mlCurve2 != null)
                        {
                            if (drawDetailLine)
                            {
                                TryDrawDetailLine(doc, v2, mlCurve2, selectedStyleId);
                            }
                            PlaceSingleTagOnHost(doc, v2, mlCurve2, v1, textNoteTypeId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overlap is judged only from the scope boxes assigned to the views, read from the
        /// volume-of-interest parameter. A view with no scope box, or whose box has no bounding
        /// box, yields false. Boxes are read with a null view, so they are in model coordinates,
        /// and a gap of up to 0.01 still counts as overlap.
        /// </summary>
        private bool TryGetOverlap(View view1, View view2, Document doc, out BoundingBoxXYZ intersection)
        {
            intersection = null;
            if (view1 == null || view2 == null) return false;

            ElementId scopeBoxId1 = view1.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId();
            ElementId scopeBoxId2 = view2.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId();

            if (scopeBoxId1 == null || scopeBoxId1 == ElementId.InvalidElementId ||
                scopeBoxId2 == null || scopeBoxId2 == ElementId.InvalidElementId)
                return false;

            Element element1 = doc.GetElement(scopeBoxId1);
            Element element2 = doc.GetElement(scopeBoxId2);

            if (element1 == null || element2 == null) return false;

            BoundingBoxXYZ box1 = element1.get_BoundingBox(null);
            BoundingBoxXYZ box2 = element2.get_BoundingBox(null);

            if (box1 == null || box2 == null) return false;

            return DoBoundingBoxesOverlap(box1, box2, out intersection, 0.01) && intersection != null;
        }

        /// <summary>
        /// Prefers the geometry, as seen in the host view, of the existing matchline element that
        /// overlaps the intersection most. If none overlaps, or that element yields no curve, a
        /// line is computed from the intersection rectangle.
        /// </summary>
        private Curve ResolveMatchlineCurve(Document doc, View hostView, BoundingBoxXYZ intersection)
        {
            Element existingMatchline = FindExistingMatchline(doc, intersection);
            if (existingMatchline != null)
            {
                Curve curve = GetMatchlineCurve(existingMatchline, hostView);
                if (curve != null)
                {
                    return curve;
                }
            }

            return CalculateMatchlineCurve(doc, hostView, intersection);
        }

        /// <summary>
        /// Creates a detail curve along the matchline in the host view and styles it. It uses the
        /// chosen GraphicsStyle when the id is positive and resolves; otherwise the first Lines
        /// subcategory whose name contains "Matchline" or "Match Line" (case-sensitive); otherwise
        /// the default style. Any exception is swallowed, so it never reaches the catch in
        /// ProcessMatchlines and does not roll back the other placements.
        /// </summary>
        private void TryDrawDetailLine(Document doc, View hostView, Curve matchlineCurve, long selectedStyleId)
        {
            try
            {
                DetailCurve detailCurve = doc.Create.NewDetailCurve(hostView, matchlineCurve);
                GraphicsStyle graphicsStyle = null;

                // Use selected style if specified
                if (selectedStyleId > 0)
                {
                    graphicsStyle = doc.GetElement(selectedStyleId.ToElementId()) as GraphicsStyle;
                }

                if (graphicsStyle != null)
                {
                    detailCurve.LineStyle = graphicsStyle;
                }
                else
                {
                    foreach (Category subCat in hostView.Document.Settings.Categories[BuiltInCategory.OST_Lines].SubCategories)
                    {
                        if (subCat.Name.Contains("Matchline") || subCat.Name.Contains("Match Line"))
                        {
                            detailCurve.LineStyle = subCat.GetGraphicsStyle(GraphicsStyleType.Projection);
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Places two notes straddling the matchline midpoint on the host view. The offset is the
        /// text type's border offset times the view scale; for example, 0.125 at scale 100 gives
        /// 12.5 model units on either side. A missing parameter falls back to 0.125.
        /// </summary>
        private void PlaceTwoTagsOnHost(Document doc, View hostView, Curve matchlineCurve, View view1, View view2, ElementId textNoteTypeId)
        {
            TextNoteType textType = doc.GetElement(textNoteTypeId) as TextNoteType;
            double padding = 0.125; // fallback padding
            if (textType != null)
            {
                padding = textType.get_Parameter(BuiltInParameter.TEXT_BORDER_OFFSET)?.AsDouble() ?? 0.125;
            }
            double tagOffset = padding * hostView.Scale;

            XYZ midPoint = matchlineCurve.Evaluate(0.5, true);
            XYZ dir = (matchlineCurve.GetEndPoint(1) - matchlineCurve.GetEndPoint(0)).Normalize();
            // Rotates the line direction 90 degrees counterclockwise in the XY plane, so tagPos1
            // and tagPos2 sit on opposite sides of the line; the direction's Z is ignored.
            XYZ normal = new XYZ(-dir.Y, dir.X, 0);
            XYZ tagPos1 = midPoint + normal * tagOffset;
            XYZ tagPos2 = midPoint - normal * tagOffset;

            double rotationAngle = GetReadableParallelRotation(hostView, dir);

            // Place the first view's label on the side nearest its own area
            BoundingBoxXYZ bb1 = null;
            // Any failure while reading view1's scope box, including a missing parameter, is
            // caught and leaves bb1 null.
            try
            {
                ElementId scopeBoxId1 = view1.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP).AsElementId();
                Element element1 = doc.GetElement(scopeBoxId1);
                bb1 = element1?.get_BoundingBox(null);
            }
            catch { }

            // With no box, the target equals tagPos1, whose distance to itself is zero, so view1
            // takes tagPos1 and view2 takes tagPos2.
            XYZ target = bb1 != null ? ((bb1.Min + bb1.Max) / 2.0) : tagPos1; // Default fallback

            // view1's label goes on the offset point nearer its scope box center, and view2's
            // label goes on the other point; on an exact tie, view1 takes tagPos2.
            if (tagPos1.DistanceTo(target) < tagPos2.DistanceTo(target))
            {
                CreateTextNote(doc, hostView, tagPos1, view1, textNoteTypeId, rotationAngle);
                CreateTextNote(doc, hostView, tagPos2, view2, textNoteTypeId, rotationAngle);
            }
            else
            {
                CreateTextNote(doc, hostView, tagPos2, view1, textNoteTypeId, rotationAngle);
                CreateTextNote(doc, hostView, tagPos1, view2, textNoteTypeId, rotationAngle);
            }
        }

        /// <summary>
        /// Places one note naming targetView beside the matchline in the host view, using the same
        /// offset and rotation rules as PlaceTwoTagsOnHost.
        /// </summary>
        private void PlaceSingleTagOnHost(Document doc, View hostView, Curve matchlineCurve, View targetView, ElementId textNoteTypeId)
        {
            TextNoteType textType = doc.GetElement(textNoteTypeId) as TextNoteType;
            double padding = 0.125;
            if (textType != null)
            {
                padding = textType.get_Parameter(BuiltInParameter.TEXT_BORDER_OFFSET)?.AsDouble() ?? 0.125;
            }
            double tagOffset = padding * hostView.Scale;

            XYZ midPoint = matchlineCurve.Evaluate(0.5, true);
            XYZ dir = (matchlineCurve.GetEndPoint(1) - matchlineCurve.GetEndPoint(0)).Normalize();
            XYZ normal = new XYZ(-dir.Y, dir.X, 0);
            XYZ tagPos1 = midPoint + normal * tagOffset;
            XYZ tagPos2 = midPoint - normal * tagOffset;

            double rotationAngle = GetReadableParallelRotation(hostView, dir);

            // Choose the side relative to targetView's center
            XYZ targetCenter = null;
            try
            {
                ElementId targetScopeBoxId = targetView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP).AsElementId();
                Element targetElem = doc.GetElement(targetScopeBoxId);
                BoundingBoxXYZ targetBb = targetElem?.get_BoundingBox(null);
                if (targetBb != null)
                {
                    targetCenter = (targetBb.Min + targetBb.Max) / 2.0;
                }
            }
            catch { }

            // tagPos1 is kept unless tagPos2 is strictly farther from the target view's scope box
            // center, so the note lands on the side away from that center. With no center, or with
            // equal distances, tagPos1 is used.
            XYZ finalTagPos = tagPos1;
            if (targetCenter != null && tagPos2.DistanceTo(targetCenter) > tagPos1.DistanceTo(targetCenter))
            {
                finalTagPos = tagPos2;
            }

            CreateTextNote(doc, hostView, finalTagPos, targetView, textNoteTypeId, rotationAngle);
        }

        /// <summary>
        /// Returns the text rotation for a note parallel to the line, measured in the view's
        /// right/up frame. Directions pointing left, or straight down, are reversed first so text
        /// never reads upside down. For example, a leftward line (-1, 0) becomes (1, 0) and gives
        /// 0, and a downward vertical (0, -1) becomes (0, 1) and gives π/2.
        /// </summary>
        private double GetReadableParallelRotation(View hostView, XYZ direction)
        {
            double dotRight = direction.DotProduct(hostView.RightDirection);
            double dotUp = direction.DotProduct(hostView.UpDirection);

            if (dotRight < 0 || (Math.Abs(dotRight) < 1e-9 && dotUp < 0))
            {
                dotRight = -dotRight;
                dotUp = -dotUp;
            }

            return Math.Atan2(dotUp, dotRight);
        }

        /// <summary>
        /// The note text is the target view's sheet number and view name joined by a slash, with
        /// "---" for either part that is missing or empty. For example, it gives "A101/Level 1", or
        /// "---/Level 1" when no sheet number is set.
        /// </summary>
        private void CreateTextNote(Document doc, View hostView, XYZ position, View targetView, 
            ElementId textNoteTypeId, double rotationAngle)
        {
            string viewNumber = targetView.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER)?.AsString();
            string viewName = targetView.get_Parameter(BuiltInParameter.VIEW_NAME)?.AsString();
            
            if (string.IsNullOrEmpty(viewNumber)) viewNumber = "---";
            if (string.IsNullOrEmpty(viewName)) viewName = "---";

            string tagText = $"{viewNumber}/{viewName}";

            // Centering both ways makes the position the middle of the text, so the note sits
            // symmetrically on its side of the line.
            TextNoteOptions options = new TextNoteOptions
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Middle,
                TypeId = textNoteTypeId,
                Rotation = rotationAngle
            };

            TextNote.Create(doc, hostView.Id, position, tagText, options);
        }

        /// <summary>
        /// Intersects only the XY extents; Z takes the larger minimum and the smaller maximum
        /// without being checked. The tolerance lets boxes that touch, or have a gap of up to tol,
        /// count as overlapping. For example, X ranges 0–10 and 10.005–20 give minX 10.005 and maxX
        /// 10; this is accepted because 10.005 &lt;= 10.01, producing an intersection of width
        /// -0.005.
        /// </summary>
        private bool DoBoundingBoxesOverlap(BoundingBoxXYZ box1, BoundingBoxXYZ box2, out BoundingBoxXYZ intersection, double tol = 0.01)
        {
            intersection = null;

            double minX = Math.Max(box1.Min.X, box2.Min.X);
            double minY = Math.Max(box1.Min.Y, box2.Min.Y);
            double maxX = Math.Min(box1.Max.X, box2.Max.X);
            double maxY = Math.Min(box1.Max.Y, box2.Max.Y);

            if (minX <= maxX + tol && minY <= maxY + tol)
            {
                intersection = new BoundingBoxXYZ
                {
                    Min = new XYZ(minX, minY, Math.Max(box1.Min.Z, box2.Min.Z)),
                    Max = new XYZ(maxX, maxY, Math.Min(box1.Max.Z, box2.Max.Z))
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches every matchline instance in the document, not just those in one view, and
        /// returns the one whose bounding box shares the largest XY area with the intersection.
        /// Only strictly positive width and height count, so edge contact or an inverted
        /// intersection never matches. Ties keep the first element found, and null means none
        /// matched.
        /// </summary>
        private Element FindExistingMatchline(Document doc, BoundingBoxXYZ intersection)
        {
            IList<Element> allMatchlines = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Matchline)
                .WhereElementIsNotElementType()
                .ToElements();

            Element bestMatch = null;
            double maxOverlapArea = 0.0;

            foreach (Element ml in allMatchlines)
            {
                BoundingBoxXYZ mlBox = ml.get_BoundingBox(null);
                if (mlBox != null)
                {
                    double leftX = Math.Max(mlBox.Min.X, intersection.Min.X);
                    double bottomY = Math.Max(mlBox.Min.Y, intersection.Min.Y);
                    double rightX = Math.Min(mlBox.Max.X, intersection.Max.X);
                    double topY = Math.Min(mlBox.Max.Y, intersection.Max.Y);

                    double width = rightX - leftX;
                    double height = topY - bottomY;

                    if (width > 0 && height > 0)
                    {
                        double overlapArea = width * height;
                        if (overlapArea > maxOverlapArea)
                        {
                            maxOverlapArea = overlapArea;
                            bestMatch = ml;
                        }
                    }
                }
            }

            return bestMatch;
        }

        /// <summary>
        /// Returns the first curve in the matchline's geometry as seen in the given view, looking
        /// one level into geometry instances, whose instance geometry is in model coordinates;
        /// returns null if no curve is found.
        /// </summary>
        private Curve GetMatchlineCurve(Element matchline, View view)
        {
            Options opt = new Options { View = view, ComputeReferences = true };
            GeometryElement geomElem = matchline.get_Geometry(opt);

            if (geomElem != null)
            {
                foreach (GeometryObject geomObj in geomElem)
                {
                    if (geomObj is Curve curve)
                    {
                        return curve;
                    }
                    else if (geomObj is GeometryInstance geomInst)
                    {
                        foreach (GeometryObject instObj in geomInst.GetInstanceGeometry())
                        {
                            if (instObj is Curve instCurve)
                            {
                                return instCurve;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a line through the middle of the intersection rectangle, along its longer side,
        /// at the host view's origin elevation. For example, X 0–20 and Y 5–7 give width 20 &gt;
        /// height 2, so the line runs from (0, 6) to (20, 6); a square rectangle gets a vertical
        /// line.
        /// </summary>
        private Curve CalculateMatchlineCurve(Document doc, View hostView, BoundingBoxXYZ intersection)
        {
            double width = intersection.Max.X - intersection.Min.X;
            double height = intersection.Max.Y - intersection.Min.Y;

            XYZ start, end;

            if (width > height)
            {
                double y = (intersection.Min.Y + intersection.Max.Y) / 2.0;
                start = new XYZ(intersection.Min.X, y, hostView.Origin.Z);
                end = new XYZ(intersection.Max.X, y, hostView.Origin.Z);
            }
            else
            {
                double x = (intersection.Min.X + intersection.Max.X) / 2.0;
                start = new XYZ(x, intersection.Min.Y, hostView.Origin.Z);
                end = new XYZ(x, intersection.Max.Y, hostView.Origin.Z);
            }

            // Line.CreateBound cannot build lines shorter than the application's short-curve
            // tolerance, so null is returned here and the caller skips the pair.
            if (start.DistanceTo(end) < doc.Application.ShortCurveTolerance)
                return null;

            return Line.CreateBound(start, end);
        }
    }

    /// <summary>
    /// Input for the group overload: Views is the candidate set tested pairwise, and a null or
    /// invalid HostView switches that group to independent mode.
    /// </summary>
    public class ViewGroupForMatchline
    {
        public View HostView { get; set; }
        public List<View> Views { get; set; } = new List<View>();
    }
}
