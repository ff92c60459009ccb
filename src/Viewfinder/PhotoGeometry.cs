/*
 * Clips triangles to a view frustum defined in a photo-local space where the view runs along +Z.
 * ClipPlane gives a signed distance that is non-negative on the inside. Clipper builds six such
 * planes, culls world boxes against them, and cuts triangles plane by plane. It then fans what
 * remains into lists that the caller owns.
 */
using System.Numerics;

namespace Viewfinder;

internal readonly record struct Vertex(
    Vector3 Position, Vector3 Normal, Vector2 UV, Vector4 Color, Vector2 LightUV = default)
{
    /// <summary>
    /// Every attribute, normals included, is interpolated linearly, and the normal is not
    /// renormalized.
    /// </summary>
    public static Vertex Lerp(Vertex a, Vertex b, float t) => new(
        Vector3.Lerp(a.Position, b.Position, t), Vector3.Lerp(a.Normal, b.Normal, t),
        Vector2.Lerp(a.UV, b.UV, t), Vector4.Lerp(a.Color, b.Color, t),
        Vector2.Lerp(a.LightUV, b.LightUV, t));
}

internal readonly record struct ClipPlane(Vector3 Normal, float Offset)
{
    public float Distance(Vector3 point) => Vector3.Dot(Normal, point) + Offset;
}

internal sealed class Clipper
{
    private readonly ClipPlane[] planes;
    private readonly Vertex[] a = new Vertex[16], b = new Vertex[16];

    /// <summary>
    /// fov is the full vertical angle in degrees, and the side normals are not normalized. With fov
    /// 90 and aspect 2, the point (1.5, 0, 1) scores 3.5 and 0.5 on the two horizontal planes, so
    /// it is inside.
    /// </summary>
    public Clipper(float fov, float aspect, float near, float far)
    {
        if (fov <= 0 || fov >= 179 || aspect <= 0 || near <= 0 || far <= near) throw new ArgumentOutOfRangeException(nameof(fov));
        float vertical = MathF.Tan(fov * MathF.PI / 360), horizontal = vertical * aspect;
        planes = new ClipPlane[] {
            new(new Vector3(1, 0, horizontal), 0), new(new Vector3(-1, 0, horizontal), 0),
            new(new Vector3(0, 1, vertical), 0), new(new Vector3(0, -1, vertical), 0),
            new(Vector3.UnitZ, -near), new(-Vector3.UnitZ, far) };
    }

    public bool IntersectsBox(Vector3 center, Vector3 extents, Matrix4x4 worldToPhoto)
    {
        Vector3 point = Vector3.Transform(center, worldToPhoto);
        Matrix4x4 rotation = Matrix4x4.Transpose(worldToPhoto);
        foreach (ClipPlane plane in planes)
        {
            // The transposed matrix carries the plane normal into world space. Its absolute
            // components dotted with extents give how far the box reaches toward the plane, so a
            // box is dropped only when it lies wholly behind one plane.
            Vector3 absolute = Vector3.Abs(Vector3.TransformNormal(plane.Normal, rotation));
            if (plane.Distance(point) + Vector3.Dot(absolute, extents) < 0) return false;
        }

        return true;
    }

    public int Clip(Vertex v0, Vertex v1, Vertex v2, List<Vertex> output, List<int> indices, int limit)
    {
        a[0] = v0; a[1] = v1; a[2] = v2;
        // The polygon alternates between the two 16-slot arrays, which is enough because six cuts
        // leave a triangle with at most nine vertices.
        Vertex[] input = a, next = b;
        int count = 3;
        foreach (ClipPlane plane in planes)
        {
            int output0 = 0;
            Vertex previous = input[count - 1];
            float previousDistance = plane.Distance(previous.Position);
            for (int i = 0; i < count; i++)
            {
                Vertex current = input[i];
                float currentDistance = plane.Distance(current.Position);
                if ((currentDistance >= 0) != (previousDistance >= 0))
                    next[output0++] = Vertex.Lerp(previous, current, previousDistance / (previousDistance - currentDistance));
                if (currentDistance >= 0) next[output0++] = current;
                previous = current;
                previousDistance = currentDistance;
            }
            if (output0 < 3) return 0;
            count = output0;
            (input, next) = (next, input);
        }

        int added = 0;
        for (int i = 1; i < count - 1 && added < limit; i++)
        {
            // Triangles below the area threshold are skipped and do not count toward limit.
            if (Vector3.Cross(input[i].Position - input[0].Position, input[i + 1].Position - input[0].Position).LengthSquared() < 1e-12f) continue;
            int index = output.Count;
            output.Add(input[0]); output.Add(input[i]); output.Add(input[i + 1]);
            indices.Add(index); indices.Add(index + 1); indices.Add(index + 2);
            added++;
        }

        return added;
    }
}
