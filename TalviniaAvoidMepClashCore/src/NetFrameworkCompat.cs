/*
 * Supplies finiteness checks and HashSet conversion for .NET Framework 4.8. IsFinite is used for
 * input validation across the core.
 */
namespace Talvinia.AvoidMepClash.Core;

/// <summary>Small compatibility helpers for .NET Framework 4.8.</summary>
internal static class NetFrameworkCompat {
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static System.Collections.Generic.HashSet<T> ToHashSetCompat<T>(this System.Collections.Generic.IEnumerable<T> values)
        => new System.Collections.Generic.HashSet<T>(values);
}
