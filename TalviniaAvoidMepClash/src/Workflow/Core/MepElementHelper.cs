/*
 * Builds a MepElementInfo record for a straight Revit MEP run and lists the categories of elements
 * to gather. GetMepElementInfo calls IsSupportedLinearElement, which passes the element to
 * MepCurveSelectionFilter. It then fills common identifiers, the envelope radius and the straight
 * centerline, followed by the system type and section size for the run kind. Any failed step
 * returns null, so callers get either a record or nothing. GetTargetCategories returns a new list
 * on each call, covering MEP runs, fittings, accessories, equipment, fixtures, structure and
 * several building categories.
 */
using Autodesk.Revit.DB;
using Talvinia.AvoidMepClash.Revit;
using Talvinia.AvoidMepClash.Workflow.Models;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;

namespace Talvinia.AvoidMepClash.Workflow.Core
{
    public static class MepElementHelper
    {
        public static MepElementInfo? GetMepElementInfo(Element element)
        {
            // The MEPCurve test runs first, so a null element returns null here and the cast below
            // cannot fail.
            if (element is not MEPCurve || !IsSupportedLinearElement(element)) return null;
            var mepCurve = (MEPCurve)element;

            var info = new MepElementInfo
            {
                Element = element,
                TypeId = element.GetTypeId(),
                LevelId = element.LevelId,
                WorksetId = element.WorksetId,
                PhaseId = element.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId,
                EnvelopeRadius = ObstacleGeometry.GetEnvelopeRadius(mepCurve)
            };

            var lc = element.Location as LocationCurve;
            // Only straight centerlines are accepted; an arc or spline location, or no location
            // curve at all, discards the partly filled record and returns null.
            if (lc?.Curve is Line line)
            {
                info.CenterLine = line;
            }
            else
            {
                return null; 
            }

            // The piping system-type parameter is tried first and the duct one second. If neither
            // exists, SystemTypeId keeps the value MepElementInfo gives it by default.
            var systemTypeParam = element.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM) ??
                                      element.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
            if (systemTypeParam != null)
            {
                info.SystemTypeId = systemTypeParam.AsElementId();
            }

            if (element is Pipe pipe)
            {
                info.WidthOrDiameter = pipe.Diameter;
                info.IsRectangular = false;
            }
            else if (element is Conduit conduit)
            {
                info.WidthOrDiameter = conduit.Diameter;
                info.IsRectangular = false;
            }
            else if (element is Duct duct)
            {
                // The profile is read from the first End connector. First throws if the duct has
                // no connector of that type.
                var connector = duct.ConnectorManager.Connectors.Cast<Connector>().First(c => c.ConnectorType == ConnectorType.End);
                info.IsRectangular = connector.Shape == ConnectorProfileType.Rectangular;
                // Oval profiles are neither Round nor Rectangular, so they take the width and
                // height branch below while IsRectangular stays false.
                if (connector.Shape == ConnectorProfileType.Round)
                {
                    info.WidthOrDiameter = duct.Diameter;
                }
                else
                {
                    // A missing width or height parameter yields 0 instead of an exception.
                    info.WidthOrDiameter = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0;
                    info.Height = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0;
                }
            }
            else if (element is CableTray tray)
            {
                info.WidthOrDiameter = tray.Width;
                info.Height = tray.Height;
                info.IsRectangular = true; 
            }
            else
            {
                // Any other MEPCurve kind that passes the filter ends here with no record.
                return null;
            }

            return info;
        }
        public static bool IsSupportedLinearElement(Element element)
        {
            if (element == null) return false;
            if (!element.IsValidObject) return false;
            // A new filter instance is created on every call.
            return new MepCurveSelectionFilter().AllowElement(element);
        }

        /// <summary>
        /// Because a new list is built on each call, a caller can change its copy without affecting
        /// later calls.
        /// </summary>
        public static ICollection<ElementId>  GetTargetCategories()
        {
            return new List<ElementId>()
            {
                    new ElementId(BuiltInCategory.OST_PipeCurves),
                    new ElementId(BuiltInCategory.OST_DuctCurves),
                    new ElementId(BuiltInCategory.OST_Conduit),
                    new ElementId(BuiltInCategory.OST_CableTray),

                    new ElementId(BuiltInCategory.OST_PipeFitting),
                    new ElementId(BuiltInCategory.OST_DuctFitting),
                    new ElementId(BuiltInCategory.OST_ConduitFitting),
                    new ElementId(BuiltInCategory.OST_CableTrayFitting),
 
                    new ElementId(BuiltInCategory.OST_PipeAccessory),
                    new ElementId(BuiltInCategory.OST_DuctAccessory),
                    new ElementId(BuiltInCategory.OST_MechanicalEquipment),
                    new ElementId(BuiltInCategory.OST_ElectricalEquipment),
                    new ElementId(BuiltInCategory.OST_ElectricalFixtures),
                    new ElementId(BuiltInCategory.OST_PlumbingFixtures),

                    new ElementId(BuiltInCategory.OST_StructuralFraming),
                    new ElementId(BuiltInCategory.OST_StructuralColumns),
                    new ElementId(BuiltInCategory.OST_StructuralFoundation),
                    
                    new ElementId(BuiltInCategory.OST_Walls),
                    new ElementId(BuiltInCategory.OST_Floors),
                    new ElementId(BuiltInCategory.OST_Stairs),
                    new ElementId(BuiltInCategory.OST_Ceilings),
                    new ElementId(BuiltInCategory.OST_GenericModel)
            };
        }
    }
}
