/*
 * Logs each Revit failure message of a transaction and rolls the transaction back at the first
 * error; warnings alone let it continue.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Talvinia.Tools.Route3D.Infrastructure;

internal sealed class RouteFailures : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
    {
        foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
        {
            Log.Write("Revit failure: " + failure.GetDescriptionText());
            // Messages after the first error are not logged.
            if (failure.GetSeverity() == FailureSeverity.Error) return FailureProcessingResult.ProceedWithRollBack;
        }
        return FailureProcessingResult.Continue;
    }
}
