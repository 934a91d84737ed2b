/*
 * Makes the host document's shared coordinates match a linked Revit model.
 * AcquireCoordinatesFromLink first saves the link's Project Base Point, Survey Point and project
 * position into a LinkCoordinateSnapshot. In one transaction it then tries Revit's own
 * AcquireCoordinates, applies the snapshot to the host through ApplyLinkCoordinatesToHost, and
 * commits. After the commit, CoordinatesMatch re-reads the host points and compares them with the
 * snapshot to choose the user message. Point placement moves the points first and writes base
 * point parameters only when a move leaves a difference.
 */
using Autodesk.Revit.DB;

namespace Talvinia.ProjectSetupTools.Services
{
    public class CoordinateMatchService
    {
        /// <summary>
        /// Distance tolerance in internal units, used to skip near-zero moves and to decide whether
        /// a point still needs correcting; the final check in CoordinatesMatch uses a looser 0.01.
        /// </summary>
        const double CoordTol = 0.0013020833333333333;

        /// <summary>
        /// Discards the success flag and returns only the message, which AcquireCoordinatesFromLink
        /// sets on every path.
        /// </summary>
        public static string MatchBaseAndSurveyPoint(Document doc, RevitLinkInstance linkInstance)
        {
            AcquireCoordinatesFromLink(doc, linkInstance, out string message);
            return message;
        }

        /// <summary>
        /// Returns false, with the reason in message, when an input is null, the link is not
        /// loaded, the link points cannot be read, or the transaction throws. Returns true once the
        /// transaction commits, even when the final comparison still finds a difference; the
        /// message then names the point that differs.
        /// </summary>
        public static bool AcquireCoordinatesFromLink(Document doc, RevitLinkInstance linkInstance, out string message)
        {
            if (doc == null || linkInstance == null)
            {
                message = "Invalid document or link instance.";
                return false;
            }

            Document linkedDoc = linkInstance.GetLinkDocument();
            if (linkedDoc == null)
            {
                message = "Linked document is not loaded or invalid.";
                return false;
            }

            // The link values are read before the host transaction starts, so the snapshot holds
            // the link as it is, apart from the host changes below.
            if (!TryReadLinkCoordinates(linkedDoc, out LinkCoordinateSnapshot link, out string readError))
            {
                message = readError;
                return false;
            }

            using (Transaction t = new Transaction(doc, "Acquire Coordinates from Link"))
            {
                t.Start();
                try
                {
                    // Revit's AcquireCoordinates can reject the link; these two exception types
                    // are ignored so the manual application below still runs on its own.
                    try
                    {
                        doc.AcquireCoordinates(linkInstance.Id);
                        doc.Regenerate();
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { }

                    // Runs after AcquireCoordinates so the snapshot values are what the host ends
                    // up with.
                    ApplyLinkCoordinatesToHost(doc, link);
                    doc.Regenerate();
                    t.Commit();
                }
                catch (System.Exception ex)
                {
                    // Any other failure rolls back the whole transaction, including a successful
                    // AcquireCoordinates, so the host keeps its earlier coordinates.
                    if (t.GetStatus() == TransactionStatus.Started)
                        t.RollBack();
                    message = "Failed to acquire coordinates. Details: " + ex.Message;
                    return false;
                }
            }

            // Compared after the commit, so it reads the committed host state.
            if (!CoordinatesMatch(doc, link, out string mismatch))
            {
                message = "Coordinates were updated but do not fully match the linked model yet. " + mismatch +
                    " Save the project and click Acquire Coordinates again.";
                return true;
            }

            message = "Host Project Base Point, Survey Point, and True North now match the selected linked model. Save the project.";
            return true;
        }

        /// <summary>
        /// Fills coords only on success; on failure coords stays default, with every XYZ field
        /// null, so callers must check the return value before using it.
        /// </summary>
        private static bool TryReadLinkCoordinates(Document linkedDoc, out LinkCoordinateSnapshot coords, out string error)
        {
            coords = default;
            error = "";
            BasePoint basePoint = GetProjectBasePoint(linkedDoc);
            BasePoint surveyPoint = GetSurveyPoint(linkedDoc);
            if (basePoint == null || surveyPoint == null)
            {
                error = "Could not read Project Base Point or Survey Point from the linked model.";
                return false;
            }

            ProjectLocation pl = linkedDoc.ActiveProjectLocation;
            if (pl == null)
            {
                error = "Linked model has no active project location.";
                return false;
            }

            // Shared position of the link's internal origin: east/west and north/south offsets,
            // elevation and angle.
            ProjectPosition pos = pl.GetProjectPosition(XYZ.Zero);
            coords = new LinkCoordinateSnapshot
            {
                PbpShared = basePoint.SharedPosition,
                SpShared = surveyPoint.SharedPosition,
                PbpInternal = basePoint.Position,
                SpInternal = surveyPoint.Position,
                Angle = pos.Angle,
                OriginEast = pos.EastWest,
                OriginNorth = pos.NorthSouth,
                OriginElev = pos.Elevation
            };
            return true;
        }

        /// <summary>
        /// Match real link coordinates at (0,0): PBP and Survey Point place + shared angle + true north.
        /// </summary>
        private static void ApplyLinkCoordinatesToHost(Document doc, LinkCoordinateSnapshot link)
        {
            // Throws instead of returning, so the caller's catch rolls back the transaction and
            // reports the message.
            ProjectLocation pl = doc.ActiveProjectLocation;
            if (pl == null)
                throw new System.InvalidOperationException("Host document has no active project location.");

            BasePoint hostBasePoint = GetProjectBasePoint(doc);
            BasePoint hostSurveyPoint = GetSurveyPoint(doc);

            // Gives the host's internal origin the link's shared offsets and angle, so both models
            // convert internal to shared the same way; moving a host point to a link point's
            // internal position should then give it that point's shared position, and the checks
            // below correct what remains.
            pl.SetProjectPosition(
                XYZ.Zero,
                new ProjectPosition(link.OriginEast, link.OriginNorth, link.OriginElev, link.Angle));
            doc.Regenerate();

            if (hostBasePoint != null)
            {
                hostBasePoint.Pinned = false;
                MoveBasePointToInternal(doc, hostBasePoint, link.PbpInternal);
                doc.Regenerate();
                // Parameter writes are a fallback, used only when the move left the shared
                // position more than CoordTol away; for the base point the angle parameter is
                // written as well.
                if (hostBasePoint.SharedPosition.DistanceTo(link.PbpShared) > CoordTol)
                    TrySetBasePointSharedParams(hostBasePoint, link.PbpShared, link.Angle, setAngle: true);
            }

            if (hostSurveyPoint != null)
            {
                hostSurveyPoint.Pinned = false;
                // Clipping is turned off before the move; if Revit refuses the change, the
                // exception is ignored and the steps continue.
                try { if (hostSurveyPoint.Clipped) hostSurveyPoint.Clipped = false; } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }

                MoveBasePointToInternal(doc, hostSurveyPoint, link.SpInternal);
                doc.Regenerate();
                if (hostSurveyPoint.SharedPosition.DistanceTo(link.SpShared) > CoordTol)
                {
                    // The angle is not written for the survey point, only its east/west,
                    // north/south and elevation.
                    TrySetBasePointSharedParams(hostSurveyPoint, link.SpShared, link.Angle, setAngle: false);
                    doc.Regenerate();
                }

                // Last resort: convert the target shared position to host internal coordinates and
                // move the point by the difference.
                if (hostSurveyPoint.SharedPosition.DistanceTo(link.SpShared) > CoordTol)
                    MoveBasePointToShared(doc, hostSurveyPoint, link.SpShared);
            }
        }

        /// <summary>
        /// Maps shared X, Y and Z to the east/west, north/south and elevation parameters; the
        /// caller re-checks positions afterwards because a write can be skipped.
        /// </summary>
        private static void TrySetBasePointSharedParams(BasePoint point, XYZ shared, double angle, bool setAngle)
        {
            TrySetDouble(point, BuiltInParameter.BASEPOINT_EASTWEST_PARAM, shared.X);
            TrySetDouble(point, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, shared.Y);
            TrySetDouble(point, BuiltInParameter.BASEPOINT_ELEVATION_PARAM, shared.Z);
            if (setAngle)
                TrySetDouble(point, BuiltInParameter.BASEPOINT_ANGLETON_PARAM, angle);
        }

        private static void TrySetDouble(Element element, BuiltInParameter bip, double value)
        {
            Parameter p = element.get_Parameter(bip);
            // Missing, read-only or rejected parameters are skipped silently rather than failing
            // the transaction.
            if (p == null || p.IsReadOnly) return;
            try { p.Set(value); } catch { }
        }

        /// <summary>
        /// Moves by the difference between the target and current internal position; differences
        /// within CoordTol are skipped, and a failed move is ignored so the caller's later checks
        /// decide what happens next.
        /// </summary>
        private static void MoveBasePointToInternal(Document doc, BasePoint point, XYZ targetInternal)
        {
            XYZ delta = targetInternal - point.Position;
            if (delta.GetLength() <= CoordTol)
                return;
            try
            {
                point.Pinned = false;
                ElementTransformUtils.MoveElement(doc, point.Id, delta);
            }
            catch { }
        }

        /// <summary>
        /// Exits early when the point is already within CoordTol in shared coordinates, or when the
        /// converted internal target is within CoordTol of its current position.
        /// </summary>
        private static void MoveBasePointToShared(Document doc, BasePoint point, XYZ targetShared)
        {
            XYZ currentShared = point.SharedPosition;
            if ((targetShared - currentShared).GetLength() <= CoordTol)
                return;

            XYZ targetInternal = SharedToInternal(doc, targetShared);
            XYZ delta = targetInternal - point.Position;
            if (delta.GetLength() <= CoordTol)
                return;
            try
            {
                point.Pinned = false;
                ElementTransformUtils.MoveElement(doc, point.Id, delta);
            }
            catch { }
        }

        /// <summary>
        /// Subtracts the shared offsets of the host's internal origin, then rotates by its angle.
        /// Example: with EastWest 100, NorthSouth 50, Elevation 0 and angle 0, shared (110, 50, 0)
        /// gives internal (10, 0, 0); with angle π/2 the same point gives (0, -10, 0). Needs an
        /// active project location on the host.
        /// </summary>
        private static XYZ SharedToInternal(Document doc, XYZ shared)
        {
            ProjectPosition pos = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            double angle = pos.Angle;
            double dE = shared.X - pos.EastWest;
            double dN = shared.Y - pos.NorthSouth;
            double dZ = shared.Z - pos.Elevation;
            double cos = System.Math.Cos(angle);
            double sin = System.Math.Sin(angle);
            return new XYZ(dE * cos + dN * sin, -dE * sin + dN * cos, dZ);
        }

        /// <summary>
        /// Compares only the two points' shared positions, within 0.01, and not the angle; both
        /// notes can be appended, and each ends in a space so they read as one sentence string.
        /// </summary>
        private static bool CoordinatesMatch(Document doc, LinkCoordinateSnapshot link, out string mismatch)
        {
            mismatch = "";
            BasePoint hostBasePoint = GetProjectBasePoint(doc);
            BasePoint hostSurveyPoint = GetSurveyPoint(doc);
            if (hostBasePoint == null || hostSurveyPoint == null)
            {
                mismatch = "Could not re-read host base points.";
                return false;
            }

            bool pbpOk = hostBasePoint.SharedPosition.DistanceTo(link.PbpShared) <= 0.01;
            bool spOk = hostSurveyPoint.SharedPosition.DistanceTo(link.SpShared) <= 0.01;
            if (pbpOk && spOk) return true;

            if (!pbpOk) mismatch += "Project Base Point still differs. ";
            if (!spOk) mismatch += "Survey Point still differs. ";
            return false;
        }

        private static BasePoint GetProjectBasePoint(Document doc)
        {
            // Uses the BasePoint API first; if it throws, takes the first element of the category,
            // which can be null.
            try { return BasePoint.GetProjectBasePoint(doc); }
            catch { }
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .FirstElement() as BasePoint;
        }

        private static BasePoint GetSurveyPoint(Document doc)
        {
            try { return BasePoint.GetSurveyPoint(doc); }
            catch { }
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_SharedBasePoint)
                .FirstElement() as BasePoint;
        }

        /// <summary>
        /// Link values saved before the host changes: shared and internal positions of both points,
        /// plus the project position of the link's internal origin.
        /// </summary>
        private struct LinkCoordinateSnapshot
        {
            public XYZ PbpShared;
            public XYZ SpShared;
            public XYZ PbpInternal;
            public XYZ SpInternal;
            public double Angle;
            public double OriginEast;
            public double OriginNorth;
            public double OriginElev;
        }
    }
}
