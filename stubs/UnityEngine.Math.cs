// Stand-in for the engine's (UnityEngine's) maths types: left-handed, y up, z forward.
// Only the members that src/ and the example call.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public override string ToString() => $"({x:F2}, {y:F2})";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public float this[int i]
    {
        get => i switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
        set { if (i == 0) x = value; else if (i == 1) y = value; else if (i == 2) z = value; else throw new IndexOutOfRangeException(); }
    }

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        var half = angle * Mathf.Deg2Rad / 2f;
        var a = axis.normalized * MathF.Sin(half);
        return new(a.x, a.y, a.z, MathF.Cos(half));
    }

    // Turns z degrees about z, then x about x, then y about y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    // The rotation whose z axis is `forward` and whose y axis leans toward `upwards`.
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        // A zero forward gives (0, 0, 0.5, 0) here, which is not a rotation; Unity returns the
        // identity for it.
        var f = forward.normalized;
        var r = Vector3.Cross(upwards, f).normalized;
        var u = Vector3.Cross(f, r);
        float trace = r.x + u.y + f.z, s;
        if (trace > 0f) { s = MathF.Sqrt(trace + 1f) * 2f; return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f); }
        if (r.x > u.y && r.x > f.z) { s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f; return new(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
        if (u.y > f.z) { s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f; return new((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s); }
        s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
        return new((f.x + r.z) / s, (f.y + u.z) / s, s / 4f, (r.y - u.x) / s);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var axis = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(axis, v);
        return v + q.w * t + Vector3.Cross(axis, t);
    }
}

[InlineArray(16)]
struct Sixteen { float first; }

public struct Matrix4x4
{
    Sixteen m;

    // Column-major: element (row, column) is at row + 4 * column, so the translation is at 12-14.
    public float this[int i] { get => m[i]; set => m[i] = value; }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new(
        m[0] * p.x + m[4] * p.y + m[8] * p.z + m[12],
        m[1] * p.x + m[5] * p.y + m[9] * p.z + m[13],
        m[2] * p.x + m[6] * p.y + m[10] * p.z + m[14]);

    // Translation, rotation and scale, as a transform's matrix.
    internal static Matrix4x4 TRS(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var r = new Matrix4x4();
        Vector3[] columns = { rot * Vector3.right * scale.x, rot * Vector3.up * scale.y, rot * Vector3.forward * scale.z, pos };
        for (var c = 0; c < 4; c++)
            for (var row = 0; row < 3; row++) r[row + 4 * c] = columns[c][row];
        r[15] = 1f;
        return r;
    }
}

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = PI / 180f;
    public static float Exp(float f) => MathF.Exp(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
    public static Color white => new(1, 1, 1);
}

public struct Bounds
{
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size / 2f;
    public Vector3 max => center + size / 2f;

    public void Encapsulate(Vector3 p)
    {
        Vector3 lo = min, hi = max;
        for (var i = 0; i < 3; i++) { lo[i] = MathF.Min(lo[i], p[i]); hi[i] = MathF.Max(hi[i], p[i]); }
        center = (lo + hi) / 2f;
        size = hi - lo;
    }

    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }

    // These bounds' eight corners carried by `m`, and the box around them.
    internal Bounds Transformed(Matrix4x4 m)
    {
        var r = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
        for (var i = 0; i < 8; i++)
            r.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
        return r;
    }
}
