/*
 * Holds the state of one reroute: the source info, the clashes found, the route points, the
 * committed geometry plan with its obstacles, and internal copies of setting values that the plan
 * is built from. OffsetDistance and IsValid are derived from SafePlan.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Talvinia.AvoidMepClash.Core;
using Talvinia.AvoidMepClash.Revit;

namespace Talvinia.AvoidMepClash.Workflow.Models;

public class ReroutePlan
{
    public MepElementInfo MainElementInfo { get; set; }
    public List<ClashResult> Clashes { get; set; } = [];
    public List<XYZ> RoutePoints { get; set; } = [];

    /// <summary>
    /// The setter is internal, so only this assembly commits a plan.
    /// </summary>
    public RoutePlan SafePlan { get; internal set; }

    public IReadOnlyList<Obstacle> Obstacles { get; internal set; } = [];

    /// <summary>
    /// The transverse distance from the source run. The value is owned by the
    /// committed geometry plan, never by the workflow settings record.
    /// </summary>
    public double OffsetDistance => SafePlan?.OffsetDistance ?? 0;

    public AvoidDirection SelectedDirection { get; internal set; }
    internal double ClearanceInternal { get; set; }
    internal bool CopyMarkValue { get; set; }
    internal double MinimumStraightLengthInternal { get; set; }
    internal double FittingEnvelopeRadius { get; set; }
    internal double EndLegMinimumInternal { get; set; }
    internal double BendSetbackInternal { get; set; }
    internal bool AutomaticMinimumLength { get; set; }
    internal bool PreserveInsulationLining { get; set; } = true;

    /// <summary>
    /// Six plan points give five straight segments; a plan also needs at least one obstacle to
    /// count as valid.
    /// </summary>
    public bool IsValid =>
        MainElementInfo is not null &&
        SafePlan?.Points.Count == 6 &&
        Obstacles.Count > 0;
}
