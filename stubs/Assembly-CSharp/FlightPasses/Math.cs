// Stand-in for the game's double-precision math used by the flight passes: the rest of Vector3d
// (products, length, tests and clearing in place), QuaternionD, and the Vector3 validity check.
using System;
using UnityEngine;

public partial struct Vector3d
{
    public static Vector3d up => new Vector3d(0, 1, 0);
    public double sqrMagnitude => x * x + y * y + z * z;
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static bool operator ==(Vector3d a, Vector3d b) => (a - b).sqrMagnitude < 9.99999943962493E-11;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public override bool Equals(object other) => other is Vector3d v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    /// <summary>Exactly zero in every component.</summary>
    public bool IsZero() => x == 0d && y == 0d && z == 0d;
    /// <summary>Clears the vector in place (on a field, the field itself).</summary>
    public void Zero() { x = 0d; y = 0d; z = 0d; }
}

public partial struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static QuaternionD Inverse(QuaternionD q)
    {
        double n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return new QuaternionD(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }
    public static QuaternionD operator *(QuaternionD l, QuaternionD r) => new QuaternionD(
        l.w * r.x + l.x * r.w + l.y * r.z - l.z * r.y,
        l.w * r.y + l.y * r.w + l.z * r.x - l.x * r.z,
        l.w * r.z + l.z * r.w + l.x * r.y - l.y * r.x,
        l.w * r.w - l.x * r.x - l.y * r.y - l.z * r.z);
    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        // v + 2w(u × v) + 2u × (u × v), u the vector part.
        var u = new Vector3d(q.x, q.y, q.z);
        Vector3d t = Vector3d.Cross(u, v) * 2d;
        return v + t * q.w + Vector3d.Cross(u, t);
    }
    public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);
    public static implicit operator Quaternion(QuaternionD q) => new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);
}

public static partial class VectorExtensions
{
    /// <summary>Any NaN or infinite component.</summary>
    public static bool IsInvalid(this Vector3 v) =>
        float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
        float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z);
}
