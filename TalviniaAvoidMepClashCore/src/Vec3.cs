using System;

namespace Talvinia.AvoidMepClash.Core;

/// <summary>
/// Plain 3D vector; construction accepts infinities so callers can fold minima and maxima from
/// them, and IsFinite tells whether the result is usable.
/// </summary>
public readonly struct Vec3 {
    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public bool IsFinite => NetFrameworkCompat.IsFinite(X) && NetFrameworkCompat.IsFinite(Y) && NetFrameworkCompat.IsFinite(Z);
    public double Length => Math.Sqrt(Dot(this));

    public double Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;
    public Vec3 Cross(Vec3 other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

    /// <summary>A zero vector has no direction and is returned as it is.</summary>
    public Vec3 Normalized() { var length = Length; return length == 0.0 ? this : this / length; }

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator /(Vec3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
