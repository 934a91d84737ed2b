namespace Talvinia.AvoidMepClash.Revit;

/// <summary>
/// An elbow did not fit the planned legs. MeasuredFittingRadius is what the fittings actually
/// needed, from which the fitting allowance can be grown; CanGrowAllowance says whether growing
/// it may help.
/// </summary>
internal sealed class FittingAllowanceException : InvalidOperationException
{
    public FittingAllowanceException(
        string message, double measuredFittingRadius, Exception? innerException, bool canGrowAllowance)
        : base(message, innerException)
    {
        MeasuredFittingRadius = measuredFittingRadius;
        CanGrowAllowance = canGrowAllowance;
    }

    public double MeasuredFittingRadius { get; }
    public bool CanGrowAllowance { get; }
}
