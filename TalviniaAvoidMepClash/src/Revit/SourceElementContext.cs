/*
 * Captures the source run's workset and phases and copies them onto newly created bypass elements.
 * Capture records only what applies: the workset when the document is workshared, and the phases
 * when the source has phases. Apply writes each value that differs and then calls Verify, which
 * throws if the element still differs, so callers can abort before anything is committed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Talvinia.AvoidMepClash.Revit;

internal sealed record SourceElementContext(
    int? Workset,
    ElementId? CreatedPhase,
    ElementId? DemolishedPhase)
{
    public static SourceElementContext Capture(Element source)
    {
        return new SourceElementContext(
            source.Document.IsWorkshared ? source.WorksetId.IntegerValue : null,
            source.HasPhases() ? source.CreatedPhaseId : null,
            source.HasPhases() ? source.DemolishedPhaseId : null);
    }

    public void Apply(Element element)
    {
        // The workset is compared and written as its integer id through the element's workset
        // parameter; a parameter that is missing, read-only, not an integer, or that rejects the
        // value aborts the operation.
        if (Workset is { } workset && element.WorksetId.IntegerValue != workset)
        {
            var worksetParameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (worksetParameter is null
                || worksetParameter.IsReadOnly
                || worksetParameter.StorageType != StorageType.Integer
                || !worksetParameter.Set(workset))
            {
                throw new InvalidOperationException(
                    $"Cannot assign the parent run's workset to element {element.Id}. No bypass was committed.");
            }
        }

        // Both phase ids come from the same HasPhases check, so either both are set or neither is;
        // a demolished phase of InvalidElementId means the element is never demolished.
        if (CreatedPhase is not null && DemolishedPhase is not null)
        {
            if (!element.HasPhases())
            {
                throw new InvalidOperationException(
                    $"Element {element.Id} cannot inherit the parent run's phases. No bypass was committed.");
            }

            if (element.CreatedPhaseId != CreatedPhase || element.DemolishedPhaseId != DemolishedPhase)
            {
                if (!element.ArePhasesModifiable())
                {
                    throw new InvalidOperationException(
                        $"Cannot assign the parent run's phases to element {element.Id}. No bypass was committed.");
                }

                // Demolition is cleared first so that the new created phase can be set without
                // being checked against the element's old demolished phase.
                if (element.DemolishedPhaseId != ElementId.InvalidElementId)
                {
                    element.DemolishedPhaseId = ElementId.InvalidElementId;
                }

                if (element.CreatedPhaseId != CreatedPhase)
                {
                    element.CreatedPhaseId = CreatedPhase;
                }

                if (element.DemolishedPhaseId != DemolishedPhase)
                {
                    element.DemolishedPhaseId = DemolishedPhase;
                }
            }
        }

        Verify(element);
    }

    /// <summary>
    /// Checks the element without modifying it and throws on the first mismatch, workset before
    /// phases.
    /// </summary>
    public void Verify(Element element)
    {
        if (Workset is { } workset && element.WorksetId.IntegerValue != workset)
        {
            throw new InvalidOperationException(
                $"Element {element.Id} does not match the parent run's workset. No bypass was committed.");
        }

        if (CreatedPhase is not null
            && DemolishedPhase is not null
            && (!element.HasPhases()
                || element.CreatedPhaseId != CreatedPhase
                || element.DemolishedPhaseId != DemolishedPhase))
        {
            throw new InvalidOperationException(
                $"Element {element.Id} does not match the parent run's phases. No bypass was committed.");
        }
    }
}

/// <summary>
/// A message-only InvalidOperationException; it is not one of the types that the failure policy
/// treats as ending the session.
/// </summary>
internal sealed class RouteCollisionException : InvalidOperationException
{
    public RouteCollisionException(string message) : base(message)
    {
    }
}
