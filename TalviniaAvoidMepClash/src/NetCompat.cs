namespace Talvinia.AvoidMepClash
{
    /// <summary>.NET 5+ members that .NET Framework 4.8 lacks, so call sites stay as written.</summary>
    internal static class NetCompat
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, string? paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
            }
        }

        extension(Math)
        {
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(Enum)
        {
            public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
            public static bool IsDefined<T>(T value) where T : struct, Enum => Enum.IsDefined(typeof(T), value);
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>
    /// Stands in for the .NET 5+ interface, which HashSet does not implement on .NET Framework 4.8;
    /// public because ClashDetectionEngine's public members name it.
    /// </summary>
    public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        private readonly HashSet<T> _items;
        private IReadOnlySet(HashSet<T> items) => _items = items;
        public int Count => _items.Count;
        public bool Contains(T item) => _items.Contains(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator IReadOnlySet<T>(HashSet<T> items) => new(items);
    }
}
