// Stand-in for UnityEngine's math types (Vector2/3/4, Quaternion, Matrix4x4, Bounds, Rect, Color, Color32, Mathf), written for this mod's calls, with Unity's meaning.
using N3 = System.Numerics.Vector3;
using NQ = System.Numerics.Quaternion;
using NM = System.Numerics.Matrix4x4;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
}

public struct Vector3 : IEquatable<Vector3>
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) : this(x, y, 0) { }
    internal N3 N => new(x, y, z);
    internal static Vector3 V(N3 v) => new(v.X, v.Y, v.Z);
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 back => new(0, 0, -1);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 left => new(-1, 0, 0);
    public static Vector3 positiveInfinity => new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
    public static Vector3 negativeInfinity => -positiveInfinity;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    /// <summary>
    /// Compares exactly here. Unity's == treats two vectors as equal when the squared length of
    /// their difference is below 1e-10, so vectors that differ only by rounding count as different
    /// in this stub.
    /// </summary>
    public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => N.Equals(o.N);
    public override bool Equals(object o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => N.GetHashCode();
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    public float magnitude => N.Length();
    public float sqrMagnitude => N.LengthSquared();
    public Vector3 normalized => Normalize(this);
    public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v / m : zero; }
    public static float Dot(Vector3 a, Vector3 b) => N3.Dot(a.N, b.N);
    public static Vector3 Cross(Vector3 a, Vector3 b) => V(N3.Cross(a.N, b.N));
    public static Vector3 Min(Vector3 a, Vector3 b) => V(N3.Min(a.N, b.N));
    public static Vector3 Max(Vector3 a, Vector3 b) => V(N3.Max(a.N, b.N));
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    internal NQ N => new(x, y, z, w);
    static Quaternion Q(NQ q) => new(q.X, q.Y, q.Z, q.W);
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion operator *(Quaternion a, Quaternion b) => Q(a.N * b.N);
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.V(N3.Transform(v.N, q.N));
    public static Quaternion Euler(float x, float y, float z) => Q(NQ.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
    public static Quaternion AngleAxis(float degrees, Vector3 axis) => Q(NQ.CreateFromAxisAngle(N3.Normalize(axis.N), degrees * Mathf.Deg2Rad));
    public static Quaternion Inverse(Quaternion q) => Q(NQ.Inverse(q.N));
    public Vector3 eulerAngles
    {
        get
        {
            // R = Ry*Rx*Rz: m12 = -sin x, (m10, m11) = cos x (sin z, cos z), (m02, m22) = cos x (sin y, cos y)
            double n = (double)x * x + (double)y * y + (double)z * z + (double)w * w, s = n > 0 ? 2 / n : 0;
            double m00 = 1 - s * (y * y + z * z), m02 = s * (x * z + w * y), m10 = s * (x * y + w * z), m11 = 1 - s * (x * x + z * z);
            double m12 = s * (y * z - w * x), m20 = s * (x * z - w * y), m22 = 1 - s * (x * x + y * y), c = Math.Sqrt(m10 * m10 + m11 * m11);
            double ex = Math.Atan2(-m12, c), ey, ez;
            if (c > 1e-6) { ey = Math.Atan2(m02, m22); ez = Math.Atan2(m10, m11); }
            else { ey = Math.Atan2(-m20, m00); ez = 0; }
            return new(D(ex), D(ey), D(ez));
        }
    }
    static float D(double r) { float d = (float)(r * 180 / Math.PI % 360); if (d < 0) d += 360; return d >= 360 ? 0 : d; }
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        if (forward.sqrMagnitude < 1e-12f) return identity;
        N3 z = N3.Normalize(forward.N), x = N3.Cross(upwards.N, z);
        if (x.LengthSquared() <= 1e-10f * upwards.sqrMagnitude) x = N3.Cross(Math.Abs(z.X) < .9f ? N3.UnitX : N3.UnitY, z);
        x = N3.Normalize(x);
        var y = N3.Cross(z, x);
        return Q(NQ.Normalize(NQ.CreateFromRotationMatrix(new NM(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1))));
    }
}

public struct Matrix4x4 : IEquatable<Matrix4x4>
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    // Unity's column-vector matrix is the transpose of its System.Numerics (row-vector) counterpart.
    NM N => new(m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33);
    static Matrix4x4 M(NM n) => new()
    {
        m00 = n.M11, m10 = n.M12, m20 = n.M13, m30 = n.M14, m01 = n.M21, m11 = n.M22, m21 = n.M23, m31 = n.M24,
        m02 = n.M31, m12 = n.M32, m22 = n.M33, m32 = n.M34, m03 = n.M41, m13 = n.M42, m23 = n.M43, m33 = n.M44
    };
    public static Matrix4x4 identity => M(NM.Identity);
    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
        M(NM.CreateScale(scale.N) * NM.CreateFromQuaternion(rotation.N) * NM.CreateTranslation(position.N));
    public Matrix4x4 inverse => NM.Invert(N, out var r) ? M(r) : default;
    public Matrix4x4 transpose => M(NM.Transpose(N));
    public float determinant => N.GetDeterminant();
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => M(b.N * a.N);
    public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.V(N3.Transform(p.N, N));
    public Vector3 MultiplyVector(Vector3 v) => Vector3.V(N3.TransformNormal(v.N, N));
    public bool Equals(Matrix4x4 o) => N.Equals(o.N);
    public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
    public override int GetHashCode() => N.GetHashCode();
    public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
    public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 center { get; set; }
    public Vector3 extents { get; set; }
    public Vector3 size { get => extents * 2; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void Encapsulate(Vector3 point)
    {
        Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
        center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f;
    }
    public float SqrDistance(Vector3 point) => Vector3.Max(Vector3.Max(min - point, point - max), Vector3.zero).sqrMagnitude;
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1) { }
    public static Color red => new(1, 0, 0);
    public static Color green => new(0, 1, 0);
    public static Color blue => new(0, 0, 1);
    public static Color white => new(1, 1, 1);
    public static Color cyan => new(0, 1, 1);
    public static Color magenta => new(1, 0, 1);
    public static Color yellow => new(1, 0.92156863f, 0.015686275f);
    public static Color gray => new(0.5f, 0.5f, 0.5f);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2 * t * t * t + 3 * t * t; return to * t + from * (1 - t); }
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Abs(float f) => Math.Abs(f);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Tan(float f) => MathF.Tan(f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}
