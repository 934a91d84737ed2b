/*
 * Marks a routing failure severe enough that the failure policy stops the whole session.
 */
using Autodesk.Revit.DB;

namespace Talvinia.AvoidMepClash.Revit;

internal sealed class RouteSessionFailureException : InvalidOperationException
{
    public RouteSessionFailureException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
