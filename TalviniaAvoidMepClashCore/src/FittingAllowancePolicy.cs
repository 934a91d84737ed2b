/*
 * Holds the numeric rules for sizing a fitting allowance along a route. An initial minimum is
 * derived from envelope radius and bend angle, then grown by IncreaseMinimum after a fitting is
 * measured. FindCompactAllowance shrinks a known-working value by bisection, using a
 * caller-supplied trial. RemainingForwardLength measures how much of a built segment runs along
 * the planned direction.
 */
using System;

namespace Talvinia.AvoidMepClash.Core;

public static class FittingAllowancePolicy {
    public const int MaximumAttempts = 8, CompactSearchSteps = 6;

    /// <summary>
    /// The radius is only validated and does not affect the result.
    /// </summary>
    public static double AutomaticClearance(double envelopeRadius, double shortCurveTolerance) {
        Validate(envelopeRadius, shortCurveTolerance);
        return 2.0 * shortCurveTolerance;
    }

    public static double InitialMinimum(double envelopeRadius, double angleDegrees, double shortCurveTolerance) {
        Validate(envelopeRadius, shortCurveTolerance);
        if (!NetFrameworkCompat.IsFinite(angleDegrees) || angleDegrees < 1.0 || angleDegrees > 90.0)
            throw new ArgumentOutOfRangeException(nameof(angleDegrees));
        // Dividing by 360 takes the tangent of half the angle. Example: radius 10, angle 90 and
        // tolerance 0.5 give geometric 30 and a result of 61.
        double geometric = 3.0 * envelopeRadius * Math.Tan(angleDegrees * Math.PI / 360.0);
        return Math.Max(2.0 * shortCurveTolerance, 2.0 * geometric + 2.0 * shortCurveTolerance);
    }

    public static double CompactTrial(double lower, double upper) {
        if (!NetFrameworkCompat.IsFinite(lower) || !NetFrameworkCompat.IsFinite(upper) || lower < 0.0 || upper <= lower)
            throw new ArgumentOutOfRangeException(nameof(upper));
        return lower + (upper - lower) / 2.0;
    }

    public static double FindCompactAllowance(
        double lower, double knownWorking, double tolerance, Func<double, bool> trial) {
        if (trial == null) throw new ArgumentNullException(nameof(trial));
        if (!NetFrameworkCompat.IsFinite(lower) || !NetFrameworkCompat.IsFinite(knownWorking) ||
            lower < 0.0 || knownWorking < lower || !NetFrameworkCompat.IsFinite(tolerance) || tolerance <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(knownWorking));
        if (knownWorking - lower <= tolerance) return knownWorking;
        // When trial(lower) fails, lower stays a failing bound. knownWorking is taken as passing
        // without being tested.
        if (trial(lower)) return lower;
        // Each step halves the gap, with at most six trials here. Example: the gap 0–64 with
        // tolerance 1 narrows to a width of 1.
        for (int i = 0; i < CompactSearchSteps && knownWorking - lower > tolerance; i++) {
            double candidate = CompactTrial(lower, knownWorking);
            if (trial(candidate)) knownWorking = candidate;
            else lower = candidate;
        }
        return knownWorking;
    }

    public static double IncreaseMinimum(double current, double measuredFittingRadius, double shortCurveTolerance) {
        Validate(measuredFittingRadius, shortCurveTolerance);
        if (!NetFrameworkCompat.IsFinite(current) || current <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(current));
        // Example: current 10, radius 4 and tolerance 0.5 give max(13.5, 9) = 13.5.
        return Math.Max(current * 1.35, 2.0 * measuredFittingRadius + 2.0 * shortCurveTolerance);
    }

    public static double RemainingForwardLength(Vec3 plannedStart, Vec3 plannedEnd, Vec3 actualStart, Vec3 actualEnd) {
        if (!plannedStart.IsFinite || !plannedEnd.IsFinite || !actualStart.IsFinite || !actualEnd.IsFinite)
            throw new ArgumentException("Segment endpoints must be finite.");
        var actual = actualEnd - actualStart;
        var plannedUnit = (plannedEnd - plannedStart).Normalized();
        // The result is negative when the actual segment runs against the planned direction.
        return actual.Dot(plannedUnit);
    }

    private static void Validate(double radius, double tolerance) {
        if (!NetFrameworkCompat.IsFinite(radius) || radius <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(radius));
        if (!NetFrameworkCompat.IsFinite(tolerance) || tolerance <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(tolerance));
    }
}
