using System;

/// <summary>
/// .NET 5+ statics that net48 lacks, for the files that call them directly; NetMath does the work.
/// </summary>
internal static class NetCompat
{
    extension(double)
    {
        public static bool IsFinite(double d) => NetMath.IsFinite(d);
    }

    extension(Math)
    {
        public static double Clamp(double value, double min, double max) => NetMath.Clamp(value, min, max);
    }
}
