/*
 * Decides whether a failure must end the routing session by searching every aggregate inner
 * exception and the whole inner-exception chain recursively; for example, an AggregateException
 * wrapping a RegenerationFailedException returns true.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace Talvinia.AvoidMepClash.Revit;

internal static class RevitFailurePolicy
{
    public static bool MustStopSession(Exception exception)
    {
        if (exception is RegenerationFailedException || exception is RouteSessionFailureException)
        {
            return true;
        }

        if (exception is AggregateException aggregate)
        {
            return aggregate.InnerExceptions.Any(MustStopSession);
        }

        var inner = exception.InnerException;
        return inner is not null && MustStopSession(inner);
    }
}
