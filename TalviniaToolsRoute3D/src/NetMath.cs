/*
 * Math helpers for testing whether a double is finite and for clamping a value to a range.
 */
using System;

internal static class NetMath
{
    public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
}
